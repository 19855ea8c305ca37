/*
 * Holds the record shapes for shift summaries and for payment counts and amounts grouped by
 * payment method.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Platform;
using IxneMex.Domain.Sales;

namespace IxneMex.Application.Sales;

public sealed record ShiftRow(
    int Id,
    string TerminalCode,
    int UserId,
    string UserName,
    DateTime OpenedAtUtc,
    decimal OpeningCash,
    ShiftStatus Status);

public sealed record MethodTotal(
    PaymentMethod Method, int Count, decimal Amount);
