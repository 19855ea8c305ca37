using IxneMex.Domain.Catalog;

namespace IxneMex.Application.Catalog;

/// <summary>
/// Input for product create/update.<br/>
/// مدخل إنشاء/تحديث صنف.
/// </summary>
/// <param name="Id">Product id (null for create) / معرّف الصنف (بدون = إنشاء).</param>
/// <param name="NameAr">Arabic name / الاسم العربي.</param>
/// <param name="NameEn">English name / الاسم الإنجليزي.</param>
/// <param name="Sku">SKU / الرمز.</param>
/// <param name="CategoryId">Category (nullable) / الفئة (بدون).</param>
/// <param name="UnitId">Unit / الوحدة.</param>
/// <param name="TaxRateId">Tax rate (nullable) / الضريبة (بدون).</param>
/// <param name="Cost">Cost / التكلفة.</param>
/// <param name="Price">Price / السعر.</param>
/// <param name="MinStock">Reorder threshold / الحد الأدنى.</param>
/// <param name="Tracking">Tracking mode / وضع التتبع.</param>
/// <param name="IsWeighed">Sold by weight / مُباع بالوزن.</param>
/// <param name="Plu">Weighed-item PLU (null = not weighed) / رقم الميزان.</param>
/// <param name="WarrantyMonths">Warranty months / شهور الضمان.</param>
/// <param name="TrackStock">Track quantity / تتبع الكمية.</param>
/// <param name="IsActive">Active flag / تفعيل.</param>
/// <param name="Variants">Initial size variants to link / متغيرات المقاس.</param>
/// <param name="Barcodes">Additional barcodes to link / باركودات إضافية.</param>
/// <param name="SupplierId">Default supplier (optional) / المورد الافتراضي (اختياري).</param>
public sealed record ProductInput(
    int? Id,
    string NameAr,
    string NameEn,
    string Sku,
    int? CategoryId,
    int UnitId,
    int? TaxRateId,
    decimal Cost,
    decimal Price,
    decimal MinStock,
    TrackingType Tracking,
    bool IsWeighed,
    int? Plu,
    int? WarrantyMonths,
    bool TrackStock,
    bool IsActive,
    IReadOnlyList<VariantInput> Variants,
    IReadOnlyList<BarcodeInput> Barcodes,
    int? SupplierId = null);

/// <summary>
/// Everything the product editor/workspace needs in one read: the editable product input plus
/// the two facts that drive the locked UI states and the image flag.<br/>
/// حزمة قراءة محرر/مساحة الصنف: مدخل التحرير + حالتا القفل + العلم.
/// </summary>
/// <param name="Product">Editable product shape / شكل الصنف القابل للتحرير.</param>
/// <param name="HasMovements">True once the item has stock ledger movements → tracking is locked.</param>
/// <param name="HasImage">True when a <c>catalog.upload</c> surface attachment exists.</param>
public sealed record ProductDetails(ProductInput Product, bool HasMovements, bool HasImage);
