/*
 * Immutable records carry display-ready text for table rows, and each derives its status brush on
 * read from an integer Kind or a bool Active. Every read of StatusBrush builds a new
 * SolidColorBrush, and since it is computed rather than stored, it takes no part in record
 * equality.
 */
using Avalonia.Media;

namespace DralaNix.Win.ViewModels;

// ══════════════════════════════════════════════════════════════════════════
//  表格行模型
// ══════════════════════════════════════════════════════════════════════════
public sealed record CommissionRow(string When, string Customer, string Base,
                                   string Share, string Amount, string Status, int Kind)
{
    /// <summary>
    /// Kind 2 maps to LJ.Muted, 1 to LJ.Warn, and any other value, including 0 or negatives, falls
    /// through to LJ.Acc2.
    /// </summary>
    public IBrush StatusBrush => new SolidColorBrush(
        Kind == 2 ? LJ.Muted : Kind == 1 ? LJ.Warn : LJ.Acc2);
}

public sealed record RecordRow(string When, string Kind, string Amount, string Note);

/// <summary>
/// Tag opens the customer's records (cmd:agent-cust:{Id}); the status dot is gold when active,
/// red when frozen.
/// </summary>
public sealed record CustomerRow(int Id, string Username, string Balance, string Status,
                                 string Owner, string LastUsed, string TotalTopup, bool Active)
{
    public string Tag => $"cmd:agent-cust:{Id}";
    public IBrush StatusBrush => new SolidColorBrush(Active ? LJ.Acc : LJ.Warn);
}

public sealed record SubAgentRow(int Id, string Username, string Level, string Rate, string Customers,
                                 string Parent, string Status, bool Active, bool DirectChild)
{
    /// <summary>
    /// Same Active-based choice as CustomerRow.
    /// </summary>
    public IBrush StatusBrush => new SolidColorBrush(Active ? LJ.Acc : LJ.Warn);
}

/// <summary>
/// Kind here is 1 settled, 2 rejected, 0 pending (not CommissionRow's numbering).
/// </summary>
public sealed record PayoutRow(string When, string Amount, string Status, string Note, int Kind)
{
    /// <summary>
    /// CommissionRow's mapping with 1 and 2 swapped, so Kind 2 gives LJ.Warn here but LJ.Muted
    /// there; other values still give LJ.Acc2.
    /// </summary>
    public IBrush StatusBrush => new SolidColorBrush(
        Kind == 1 ? LJ.Muted : Kind == 2 ? LJ.Warn : LJ.Acc2);
}
