/*
 * View-model types for the main window: usage-history rows, daily bars, an always-enabled command
 * wrapper, and persona cards whose selection state drives their name styling.
 */
using System;
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace DralaNix.Win.ViewModels;

/// <summary>一行使用记录（域模型，附显示属性）。</summary>
public sealed record UsageRow(string When, string Persona, Bitmap? Avatar, string Duration, string Cost, bool Highlight)
{
    /// <summary>
    /// Highlighted rows get white at 0.06 opacity, and other rows are fully transparent.
    /// </summary>
    public IBrush RowBg => new SolidColorBrush(Colors.White, Highlight ? 0.06 : 0);
}
public sealed record DayBar(string Label, double Fraction, string Tip, bool IsToday)
{
    /// <summary>
    /// Anything within 0.001 of a full bar counts as the peak, so rounding in Fraction still marks
    /// it.
    /// </summary>
    public bool IsPeak => Fraction >= 0.999;
    public FontWeight LabelWeight => IsToday ? FontWeight.Bold : FontWeight.Normal;
    public IBrush LabelBrush => new SolidColorBrush(IsToday ? LJ.Text : LJ.Dim);
}
public sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action<object?> _run;
    public RelayCommand(Action<object?> run) => _run = run;
    /// <summary>
    /// Executability never changes, so the event keeps no subscribers.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _run(parameter);
}

/// <summary>左栏形象条目：本地图片与选中态绑定。</summary>
public sealed class PersonaItem : INotifyPropertyChanged
{
    private bool _sel;
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool IsUpload { get; init; }       // “＋ 上传形象”卡
    public bool IsNotUpload => !IsUpload;
    public FontWeight NameWeight => IsSelected ? FontWeight.Bold : FontWeight.Normal;
    public IBrush NameBrush => new SolidColorBrush(IsSelected ? LJ.Text : LJ.Muted);
    public Bitmap? Image { get; init; }
    // 点卡的标签：上传卡或选中该形象
    public string ClickTag => IsUpload ? "cmd:upload" : "persona:" + Id;
    public System.Windows.Input.ICommand? SelectCommand { get; init; }
    public System.Windows.Input.ICommand? RenameCommand { get; init; }
    public System.Windows.Input.ICommand? DeleteCommand { get; init; }
    /// <summary>
    /// Setting it raises notifications for IsSelected, NameWeight and NameBrush because the latter
    /// two are computed from it, and it notifies even when the value is unchanged.
    /// </summary>
    public bool IsSelected { get => _sel; set { _sel = value; foreach (var p in new[] { nameof(IsSelected), nameof(NameWeight), nameof(NameBrush) }) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p)); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}
