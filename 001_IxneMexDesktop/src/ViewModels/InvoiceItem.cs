using IxneMex.Application.Sales;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Fatura satırı (satış öğesi değil, tüm faturanın özeti).</summary>
public sealed record InvoiceItem(SaleRow Row, string Time, string Total, string Methods, string Customer);
