/*
 * Builds the whole agent page in code as one grid: a row of three summary cards, a toolbar with
 * three tab buttons, and three stacked tab panels, of which at most one shows at a time. Every
 * dynamic value comes from a Binding path resolved against the page's DataContext, so the view
 * keeps no state of its own. Buttons are Borders carrying a "cmd:..." Tag string and no handler is
 * attached here. List rows come from templates in the page's Resources. The helpers At, Card,
 * Header and List let each builder describe layout inline.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DralaNix.Win.Controls;
using DralaNix.Win.ViewModels;

namespace DralaNix.Win.Pages;

public partial class AgentPage : UserControl
{
    /// <summary>
    /// Avalonia resource URI: the part before '#' names the asset folder and the part after it is
    /// the font family name. The large numbers on the page use it.
    /// </summary>
    const string BlackFont = "avares://DralaNix/Assets/Fonts#Noto Sans SC Black";

    void InitializeLayout()
    {
        // Five rows: summary cards at a fixed 150, a 16 gap, the toolbar at 34, a 12 gap, and the
        // tab content filling the rest. Content below is placed only in rows 0, 2 and 4.
        var root = new Grid { RowDefinitions = new RowDefinitions("150,16,34,12,*") };
        root.Children.Add(At(SummaryRow(), 0));
        root.Children.Add(At(Toolbar(), 2));
        // All three tab panels share row 4 inside a plain Panel, so they overlap. Each binds its
        // own IsVisible to IsAgentTab0, 1 or 2, and only one of them should show.
        root.Children.Add(At(new Panel { Children = { CustomersTab(), SubAgentsTab(), CommissionsTab() } }, 4));
        Content = root;
    }

    // ── 顶部三张卡片：推广码 / 客户数 / 佣金余额 ──
    static Grid SummaryRow()
    {
        // The glow is 330 square and is placed at left 80, top -170, so most of it hangs above the
        // card. Only its lower part shows after clipping. If Application.Current is null or
        // GoldGlow is missing or not a brush, Fill is null and nothing is drawn.
        var glow = new Ellipse
        {
            Width = 330,
            Height = 330,
            Fill = Application.Current?.FindResource("GoldGlow") as IBrush
        };
        Canvas.SetLeft(glow, 80);
        Canvas.SetTop(glow, -170);

        // Row 0, column 1 of the code row's "*,Auto" grid, so the button sits right after the
        // stretching code text. The Tag is the only link to its action.
        var copy = At(new Border
        {
            Classes = { "btn" },
            Tag = "cmd:agent-copy",
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Padding = new Thickness(16, 0),
            Background = Hex("#1FFFFFFF"),
            BorderBrush = Hex("#26E2C283"),
            BorderThickness = new Thickness(1),
            Child = IconLabel("copy", 14, Hex("#FFF6E3B4"), "复制", 7)
        }, 0, 1);

        // Three rows: header with level badge, the large promo code centred in the stretching
        // middle row, and a rate and hint line at the bottom.
        var promo = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Thickness(22, 18, 22, 16),
            Children =
            {
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children =
                    {
                        new TextBlock
                        {
                            Text = "我的推广码", Classes = { "muted" }, FontSize = 13,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        At(new Border
                        {
                            Classes = { "mini" },
                            Child = new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("AgentLevelText"),
                                FontSize = 11.5, FontWeight = FontWeight.Bold, Classes = { "acc2" },
                                VerticalAlignment = VerticalAlignment.Center
                            }
                        }, 0, 1)
                    }
                },
                At(new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("AgentPromo"),
                            FontFamily = new FontFamily(BlackFont), FontSize = 40, LetterSpacing = 5,
                            Classes = { "acc2" }, VerticalAlignment = VerticalAlignment.Center
                        },
                        copy
                    }
                }, 1),
                At(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("AgentRateText"),
                            FontSize = 12.5, FontWeight = FontWeight.Bold
                        },
                        new TextBlock { Text = "·", Classes = { "dim" } },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("AgentLevelHint"),
                            Classes = { "muted" }, FontSize = 12.5
                        }
                    }
                }, 2)
            }
        };

        // The inner Border rounds to 27 and clips its children, so the glow ellipse drawn past the
        // edges is cut to the card shape. The Canvas comes first in the Panel so the text draws
        // over the glow.
        var promoCard = new Border
        {
            Classes = { "card" },
            Child = new Border
            {
                CornerRadius = new CornerRadius(27),
                ClipToBounds = true,
                Child = new Panel { Children = { new Canvas { Children = { glow } }, promo } }
            }
        };

        // Same Auto,*,Auto row pattern as the promo card: title, big count with its unit aligned
        // to the bottom, then the sub-agent count line.
        var customers = Card(new Thickness(22, 18), new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Children =
            {
                new TextBlock { Text = "我的客户", Classes = { "muted" }, FontSize = 13 },
                At(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("AgentCustCount"),
                            FontFamily = new FontFamily(BlackFont), FontSize = 46
                        },
                        new TextBlock
                        {
                            Text = "位", Classes = { "muted" }, FontSize = 15, FontWeight = FontWeight.Bold,
                            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 10)
                        }
                    }
                }, 1),
                At(new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        new TextBlock { Text = "下级代理", Classes = { "muted" }, FontSize = 12.5 },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("AgentSubCount"),
                            FontSize = 12.5, FontWeight = FontWeight.Bold
                        },
                        new TextBlock { Text = "位", Classes = { "muted" }, FontSize = 12.5 }
                    }
                }, 2)
            }
        });

        var balanceTitle = new TextBlock { Text = "佣金余额", Classes = { "muted" }, FontSize = 13 };
        // Spans all three columns of the balance grid so the title sits above the three amount
        // columns instead of inside the first one.
        Grid.SetColumnSpan(balanceTitle, 3);

        // Three by three grid: title in row 0, the three amounts in row 1 and their USD lines in
        // row 2, one column per state. Only the first amount gets the accent class.
        var balance = Card(new Thickness(22, 18), new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,*,*"),
            Children =
            {
                balanceTitle,
                Balance("可提取", "AgentPayable", 0, true),
                Balance("核对中", "AgentRequested", 1, false),
                Balance("已结算", "AgentSettled", 2, false),
                Usd("AgentPayableUsd", 0),
                Usd("AgentRequestedUsd", 1),
                Usd("AgentSettledUsd", 2)
            }
        });

        // Star widths with fixed 16 gaps: after the 32 of gaps, the cards split the rest
        // 430:330:400. For example, 1192 wide leaves 1160, giving exactly 430, 330 and 400.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("430*,16,330*,16,400*"),
            Children = { At(promoCard, 0, 0), At(customers, 0, 2), At(balance, 0, 4) }
        };
    }

    /// <summary>
    /// Builds one amount cell bound to path and places it in row 1 at the given column. accent adds
    /// the "acc2" class only for the payable amount.
    /// </summary>
    static StackPanel Balance(string title, string path, int column, bool accent)
    {
        var amount = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            FontFamily = new FontFamily(BlackFont),
            FontSize = 27
        };
        if (accent) amount.Classes.Add("acc2");

        return At(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = title, Classes = { "muted" }, FontSize = 11.5 },
                amount
            }
        }, 1, column);
    }

    /// <summary>
    /// Secondary line under an amount, placed in row 2 of the same column so it lines up under its
    /// Balance cell.
    /// </summary>
    static TextBlock Usd(string path, int column) =>
        At(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(path),
            Classes = { "muted" },
            FontSize = 12
        }, 2, column);

    // ── 分页切换 + 错误提示 + 刷新 ──
    static Grid Toolbar()
    {
        // Tab indices 0–2 here must match the IsAgentTab0–2 bindings used by the tab panels, or
        // the highlighted tab and the visible panel drift apart.
        var tabs = new Border
        {
            CornerRadius = new CornerRadius(17),
            Background = Hex("#12FFFFFF"),
            Padding = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                Children = { Tab(0, "我的客户"), Tab(1, "下级代理"), Tab(2, "佣金明细") }
            }
        };

        // Middle star column, so a long error message takes the free space between the tabs and
        // the refresh button. It is shown only while HasAgentError is true.
        var error = At(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("AgentError"),
            [!Visual.IsVisibleProperty] = new Binding("HasAgentError"),
            Foreground = Hex("#FFFF8A8A"),
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18, 0)
        }, 0, 1);

        var refresh = At(new Border
        {
            Classes = { "btn" },
            Tag = "cmd:agent-refresh",
            Height = 30,
            CornerRadius = new CornerRadius(15),
            Padding = new Thickness(14, 0),
            Background = Hex("#14FFFFFF"),
            Child = IconLabel("refresh", 13, Hex("#FFF6F1E7"), "刷新", 6)
        }, 0, 2);

        // tabs has no At call and keeps the default row 0, column 0.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { tabs, error, refresh }
        };
    }

    /// <summary>
    /// Each tab carries its index in its Tag as "cmd:agent-tab:N".
    /// </summary>
    static Border Tab(int index, string title)
    {
        var tab = new Border
        {
            Height = 28,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 0),
            Classes = { "seg" },
            Tag = $"cmd:agent-tab:{index}",
            Child = new TextBlock { Text = title }
        };
        // Adds the "on" class while IsAgentTab{index} is true and removes it when it turns false.
        // This is how the selected tab is styled.
        tab.BindClass("on", new Binding($"IsAgentTab{index}"), null);
        return tab;
    }

    // ── 分页 0：客户列表 + 记录 ──
    Grid CustomersTab()
    {
        // Header column widths must line up with the columns in the row template. Here both the
        // width list and the titles hold six entries.
        var customers = Card(new Thickness(22, 16, 22, 10), new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,8,*"),
            Children =
            {
                Header("2*,*,1.4*,*,1.2*,*", "客户账号", "余额（积分）", "最近使用", "累计充值", "所属", "状态"),
                List("AgentCustomers", new FuncDataTemplate<CustomerRow>((_, _) => CustomerRowView()))
            }
        });

        // Column 2 of the "*,16,380" grid: the records card is fixed at 380 wide and the customer
        // list takes whatever is left.
        var records = At(Card(new Thickness(20, 16, 20, 10), new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,10,*"),
            Children =
            {
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("AgentRecordsTitle"),
                    FontSize = 13, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap
                },
                List("AgentRecords", new FuncDataTemplate<RecordRow>((_, _) => RecordRowView()))
            }
        }), 0, 2);

        return new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("IsAgentTab0"),
            ColumnDefinitions = new ColumnDefinitions("*,16,380"),
            Children = { customers, records }
        };
    }

    // ── 分页 1：下级代理 ──
    Border SubAgentsTab()
    {
        // Binding IsEnabled on the whole grid disables both text boxes and the create button
        // together whenever CanCreateSub is false.
        var create = new Grid
        {
            [!InputElement.IsEnabledProperty] = new Binding("CanCreateSub"),
            ColumnDefinitions = new ColumnDefinitions("*,10,*,10,Auto,*"),
            Children =
            {
                new TextBox
                {
                    // Columns "*,10,*,10,Auto,*": the two boxes and the trailing empty column
                    // share the star space equally. With 600 of star space, each box is 200 and
                    // 200 stays blank after the button.
                    [!TextBox.TextProperty] = new Binding("NewSubUser"),
                    Watermark = "下级账号",
                    Height = 34
                },
                At(new TextBox
                {
                    [!TextBox.TextProperty] = new Binding("NewSubPass"),
                    Watermark = "初始密码（至少 8 位）",
                    PasswordChar = '●',
                    Height = 34
                }, 0, 2),
                At(new Border
                {
                    Classes = { "gold", "btn" },
                    Tag = "cmd:agent-createsub",
                    Height = 34,
                    CornerRadius = new CornerRadius(17),
                    Padding = new Thickness(20, 0),
                    BoxShadow = BoxShadows.Parse("none"),
                    Child = new TextBlock
                    {
                        Text = "创建下级代理", FontSize = 12.5, FontWeight = FontWeight.Bold,
                        Foreground = Hex("#FF1A1206"), VerticalAlignment = VerticalAlignment.Center
                    }
                }, 0, 4)
            }
        };

        // Row 4 of the card's grid, the star row, so only the list scrolls while the create form
        // and the hint stay fixed above.
        var subs = At(new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,6,*"),
            Children =
            {
                Header("1.6*,*,*,*,1.4*,*", "代理账号", "层级", "分成比例", "客户数", "上级", "状态"),
                List("AgentSubs", new FuncDataTemplate<SubAgentRow>((_, _) => SubAgentRowView()))
            }
        }, 4);

        var card = Card(new Thickness(22, 16, 22, 10), new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,14,Auto,8,*"),
            Children =
            {
                new Border
                {
                    CornerRadius = new CornerRadius(16),
                    Background = Hex("#0FFFFFFF"),
                    Padding = new Thickness(14, 10),
                    Child = create
                },
                At(new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("AgentTabSubsHint"),
                    Classes = { "muted" },
                    FontSize = 12
                }, 2),
                subs
            }
        });
        // Card returns a Border built by the helper, so the visibility binding is set with the
        // indexer afterwards instead of inside the initializer.
        card[!Visual.IsVisibleProperty] = new Binding("IsAgentTab1");
        return card;
    }

    // ── 分页 2：佣金明细 + 提取申请 ──
    Grid CommissionsTab()
    {
        // MaxWidth 780 with wrapping keeps this long explanation from pushing the withdraw button
        // off the right side of the notice card.
        var hint = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Text = "点右边的按钮会生成一条「待核对」的提取申请，并复制申请信息、打开客服联系方式；客服核对后线下结算，总后台标记「已结算」。",
            Classes = { "muted" },
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 780
        };

        // Disabled while CanWithdraw is false. Column 1 is the Auto column of the notice grid.
        var withdraw = At(new Border
        {
            Classes = { "gold", "btn" },
            Tag = "cmd:agent-withdraw",
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(24, 0),
            [!InputElement.IsEnabledProperty] = new Binding("CanWithdraw"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Icon { Name = "arrow", Width = 14, Height = 14, Stroke = 2.2, Foreground = Hex("#FF1A1206") },
                    new TextBlock
                    {
                        Text = "联系客服提取", FontSize = 14, FontWeight = FontWeight.Bold,
                        Foreground = Hex("#FF1A1206")
                    }
                }
            }
        }, 0, 1);

        var notice = Card(new Thickness(22, 12), new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock { Text = "佣金不能自助提现", FontSize = 13, FontWeight = FontWeight.Bold },
                        hint
                    }
                },
                withdraw
            }
        });

        // Six widths and six titles, matching the commission row template's columns.
        var commissions = Card(new Thickness(22, 16, 22, 10), new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,8,*"),
            Children =
            {
                Header("1.2*,1.4*,*,*,*,*", "时间", "客户", "充值积分", "分成比例", "佣金（积分）", "状态"),
                List("AgentCommissions", new FuncDataTemplate<CommissionRow>((_, _) => CommissionRowView()))
            }
        });

        // Same fixed 380 right-hand column as the records card on tab 0.
        var payouts = At(Card(new Thickness(20, 16, 20, 10), new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,10,*"),
            Children =
            {
                new TextBlock { Text = "我的提取申请", FontSize = 13, FontWeight = FontWeight.Bold },
                List("AgentPayouts", new FuncDataTemplate<PayoutRow>((_, _) => PayoutRowView()))
            }
        }), 0, 2);

        // The notice card takes its natural height in row 0. The commission list and the payout
        // list share the star row 2.
        return new Grid
        {
            [!Visual.IsVisibleProperty] = new Binding("IsAgentTab2"),
            RowDefinitions = new RowDefinitions("Auto,12,*"),
            Children =
            {
                notice,
                At(new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,16,380"),
                    Children = { commissions, payouts }
                }, 2)
            }
        };
    }

    // ── 行视图：模板取自 AgentPage.axaml（PayoutRow 用 AgentPage.cs 的记录卡） ──
    Control CustomerRowView() => new TemplatedControl { Template = (IControlTemplate)Resources["BindItem"]! };
    /// <summary>
    /// These three rows look up data templates by key in this page's own Resources through Row.
    /// </summary>
    Control RecordRowView() => Row("VipItem");
    Control SubAgentRowView() => Row("AgentRowTemplate");
    Control CommissionRowView() => Row("CommissionRowTemplate");
    /// <summary>
    /// Static because it needs no page resources. It builds its row with BuildRecordItem instead.
    /// </summary>
    static Control PayoutRowView() => BuildRecordItem();

    /// <summary>
    /// Build(null) builds the template's control without passing it an item. The row gets its data
    /// through the DataContext that the ItemsControl container gives it. The cast fails if the
    /// resource is not an IDataTemplate.
    /// </summary>
    Control Row(string key) => ((IDataTemplate)Resources[key]!).Build(null)!;

    /// <summary>
    /// Every card has the "card" style class. Only the padding and the content differ.
    /// </summary>
    static Border Card(Thickness padding, Control child) =>
        new() { Classes = { "card" }, Padding = padding, Child = child };

    /// <summary>
    /// One dim title per column, placed left to right. The titles count should match the column
    /// definitions; a title beyond them has no column of its own.
    /// </summary>
    static Grid Header(string columns, params string[] titles)
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions(columns) };
        // Column i carries title i, so titles[0] lands in the first width of columns.
        for (int i = 0; i < titles.Length; i++)
            header.Children.Add(At(new TextBlock { Text = titles[i], Classes = { "dim" }, FontSize = 11.5 }, 0, i));
        return header;
    }

    /// <summary>
    /// Always placed in row 2. All grids that use it have their star row at index 2 ("Auto,gap,*"),
    /// so the list fills the remaining height and scrolls only when its items overflow.
    /// </summary>
    static ScrollViewer List(string itemsPath, IDataTemplate template) =>
        At(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new ItemsControl
            {
                [!ItemsControl.ItemsSourceProperty] = new Binding(itemsPath),
                ItemTemplate = template
            }
        }, 2);

    /// <summary>
    /// Icon plus bold label in a horizontal row. size sets both icon dimensions and spacing is the
    /// gap between icon and text.
    /// </summary>
    static StackPanel IconLabel(string icon, double size, ImmutableSolidColorBrush color, string text, double spacing) =>
        new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = spacing,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Icon { Name = icon, Width = size, Height = size, Foreground = color },
                new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeight.Bold }
            }
        };

    /// <summary>
    /// Parses "#AARRGGBB": for example "#1FFFFFFF" is white with alpha 0x1F, about 12% opaque.
    /// </summary>
    static ImmutableSolidColorBrush Hex(string argb) => new(Color.Parse(argb));

    /// <summary>
    /// Sets the grid row and column attached properties and returns the same control, so placement
    /// can be written inline inside initializers. column defaults to 0, and the values have no
    /// effect unless the parent is a Grid.
    /// </summary>
    static T At<T>(T control, int row, int column = 0) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }
}
