using Avalonia.Media;

namespace DralaNix.Win.ViewModels;

// ══════════════════════════════════════════════════════════════════════════
//  表格行模型
// ══════════════════════════════════════════════════════════════════════════
public sealed record CommissionRow(string When, string Customer, string Base,
                                   string Share, string Amount, string Status, int Kind)
{
    /// <summary>
    /// Builds a new brush on every read; Kind 2 maps to LJ.Muted, 1 to LJ.Warn, any other value to
    /// LJ.Acc2.
    /// </summary>
    public IBrush StatusBrush => new SolidColorBrush(
        Kind == 2 ? LJ.Muted : Kind == 1 ? LJ.Warn : LJ.Acc2);
}

/// <summary>
/// All fields are preformatted display strings.
/// </summary>
public sealed record RecordRow(string When, string Kind, string Amount, string Note);
