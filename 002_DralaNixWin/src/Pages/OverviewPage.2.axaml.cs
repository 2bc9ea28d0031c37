/*
 * Builds in code the item panels and data templates for the overview dashboard: a bar chart, the
 * label row beneath it, a history list and a three-column grid. Each data template creates fresh
 * controls for one item and binds them by property name, so any item given to it must expose names
 * such as Fraction, Label or When. The bar panel and the label panel are both single-row uniform
 * grids, so with equal item counts each label sits under its bar.
 */
namespace DralaNix.Win.Pages;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DralaNix.Win.Controls;

/// <summary>
/// 功能总览 / 仪表盘。
/// </summary>
public partial class OverviewPage : UserControl {

  /// <summary>
  /// 柱图面板：单行等分。
  /// </summary>
  private static readonly FuncTemplate<Panel?> BarPanel = new(() => new UniformGrid { Rows = 1 });

  /// <summary>
  /// 单根柱子。
  /// </summary>
  private static readonly FuncDataTemplate<object> BarItem = new((_, _) => new BarColumn {
    [!BarColumn.FractionProperty] = new Binding("Fraction"),
    [!BarColumn.IsPeakProperty]   = new Binding("IsPeak"),
    [!BarColumn.TipProperty]      = new Binding("Tip"),
    Margin                        = new Thickness(3, 0, 3, 0),
  });

  /// <summary>
  /// 标签面板：单行等分。
  /// </summary>
  private static readonly FuncTemplate<Panel?> LabelPanel = new(() => new UniformGrid { Rows = 1 });

  /// <summary>
  /// 单个标签。
  /// </summary>
  private static readonly FuncDataTemplate<object> LabelItem = new((_, _) => new TextBlock {
    [!TextBlock.TextProperty]       = new Binding("Label"),
    FontSize                        = 11.5,
    HorizontalAlignment             = HorizontalAlignment.Center,
    [!TextBlock.FontWeightProperty] = new Binding("LabelWeight"),
    [!TextBlock.ForegroundProperty] = new Binding("LabelBrush"),
  });

  /// <summary>
  /// 流水行：时间、头像与角色、时长、积分。
  /// </summary>
  private static readonly FuncDataTemplate<object> HistoryRow = new((_, _) => {
    // The time goes in column 1, which is 130 wide. Column 0 is an empty 26-pixel left gutter, and
    // column 5 is a matching right gutter.
    var when = new TextBlock {
      [!TextBlock.TextProperty] = new Binding("When"),
      FontSize                  = 12,
      FontWeight                = FontWeight.Bold,
      VerticalAlignment         = VerticalAlignment.Center,
    };
    // Grid columns are set here by attached property, not by the order of Children, so moving a
    // part means changing its column number.
    Grid.SetColumn(when, 1);

    var persona = new StackPanel {
      Orientation       = Orientation.Horizontal,
      Spacing           = 8,
      VerticalAlignment = VerticalAlignment.Center,
      Children = {
        new Border {
          // A 23-pixel square with radius 11.5 (half its side) makes a circle. ClipToBounds trims
          // the image to that circle, because UniformToFill can spill past the edges.
          Width        = 23,
          Height       = 23,
          CornerRadius = new CornerRadius(11.5),
          ClipToBounds = true,
          Child = new Image {
            [!Image.SourceProperty] = new Binding("Avatar"),
            Stretch                 = Stretch.UniformToFill,
          },
        },
        new TextBlock {
          [!TextBlock.TextProperty] = new Binding("Persona"),
          FontSize                  = 12,
          FontWeight                = FontWeight.Bold,
          VerticalAlignment         = VerticalAlignment.Center,
        },
      },
    };
    // In this 100-wide column, the 23-pixel avatar and 8 of spacing leave 69 pixels for the name.
    Grid.SetColumn(persona, 2);

    var duration = new TextBlock {
      [!TextBlock.TextProperty] = new Binding("Duration"),
      Classes                   = { "muted" },
      FontSize                  = 12,
      VerticalAlignment         = VerticalAlignment.Center,
    };
    // The duration gets a fixed 100-wide column and takes the shared "muted" style.
    Grid.SetColumn(duration, 3);

    var cost = new StackPanel {
      Orientation         = Orientation.Horizontal,
      Spacing             = 3,
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment   = VerticalAlignment.Center,
      Children = {
        new TextBlock {
          // The number is bound from Cost. The smaller unit text is bottom-aligned with a 1-pixel
          // lift so it sits near the number's foot.
          [!TextBlock.TextProperty] = new Binding("Cost"),
          FontSize                  = 12.5,
          FontWeight                = FontWeight.Bold,
        },
        new TextBlock {
          Text              = "积分",
          Classes           = { "muted" },
          FontSize          = 10.5,
          VerticalAlignment = VerticalAlignment.Bottom,
          Margin            = new Thickness(0, 0, 0, 1),
        },
      },
    };
    // Column 4 is the star column, so the right-aligned cost fills all leftover width and ends at
    // the right gutter.
    Grid.SetColumn(cost, 4);

    // Each row is a fixed 44 pixels high, with a per-item background from RowBg. The 1-pixel top
    // line uses ARGB 0x0DFFFFFF, which is white at alpha 13 of 255, about 5 percent.
    return new Border {
      Height                       = 44,
      [!Border.BackgroundProperty] = new Binding("RowBg"),
      BorderBrush                  = new ImmutableSolidColorBrush(0x0DFFFFFF),
      BorderThickness              = new Thickness(0, 1, 0, 0),
      Child = new Grid {
        ColumnDefinitions = new ColumnDefinitions("26,130,100,100,*,26"),
        Children          = { when, persona, duration, cost },
      },
    };
  });

  /// <summary>
  /// 三列等分面板。
  /// </summary>
  private static readonly FuncTemplate<Panel?> ThreeColumnPanel = new(() => new UniformGrid { Columns = 3 });
}
