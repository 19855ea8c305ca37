using IxneMex.Application.Security;

namespace IxneMex.Desktop.ViewModels;

#region Data Records

/// <summary>Fila de empleado mostrando datos del user y su rol</summary>
public sealed record EmployeeRow(
    UserRow User,
    string RoleName,
    string Status,
    string LastLogin,
    bool IsActive
);

/// <summary>Tarjeta de RFID vinculada a un usuario</summary>
public sealed record CardItem(
    CardRow Row,
    string Text,
    string Status,
    bool CanRevoke
);

#endregion
