/*
 * Builds the whole home screen in code: a status bar on top, then three equal columns holding an
 * orders summary card, a management menu card, and a right column with notices, a usage guide
 * button and an update banner, with a closing dialog layered over everything. No state lives here,
 * and every changing value reaches the UI through string-path Bindings resolved against the
 * DataContext the view inherits, so the view model must expose OperationStatus, NoticeList,
 * AppUpdate, the order counts and the navigation commands. Brushes are looked up by key through
 * FindStaticResource, which tries the view first and then the application resources. Named
 * controls go into a NameScope that is attached to the view only after EndInit, and notice rows
 * are produced per item by BuildNoticeItemContent through the item template.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using welretec.Views.Common;

namespace welretec.Views.Home
{
    public partial class HomeView : Avalonia.Controls.UserControl
    {
        private const string AssetBase = "avares://obnelor-pos-windows7-embedded";

        /// <summary>
        /// ARGB 0x00FFFFFF is white with a zero alpha byte, so nothing is drawn. The immutable
        /// instance is shared by every button background and style setter that needs a see-through
        /// surface.
        /// </summary>
        private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

        public HomeView()
        {
            // The tree is built entirely inside the constructor, so the view is complete before
            // any DataContext or parent is assigned.
            BuildContent(this);
        }

        private static void BuildContent(HomeView view)
        {
            // Filled while the controls are created, and attached to the view only after EndInit.
            var nameScope = new NameScope();
            // BeginInit and EndInit bracket the build so the view is marked as initializing until
            // every child has been added.
            view.BeginInit();

            // A plain Panel stacks its children in the same space, later ones on top. This lets
            // the close dialog, added last, overlay the DockPanel layout.
            var root = new Panel();
            view.Content = root;

            // If the key is found nowhere, FindBrush returns null and the background is simply
            // left unset.
            var layout = new DockPanel { Background = FindBrush(view, "BgLayerBasementBrush") };
            root.Children.Add(layout);

            // Store status bar
            var statusBar = new OperationStatusBar();
            // The status bar's DataContext becomes the OperationStatus object itself, so bindings
            // inside the bar are relative to it.
            statusBar.Bind(StyledElement.DataContextProperty, new Binding("OperationStatus"));
            var statusHost = new Border
            {
                Margin = new Thickness(20, 20, 20, 0),
                Height = 35,
                Child = statusBar,
            };
            // The status host is docked Top before the columns are added. DockPanel fills its last
            // child with the remaining space, so the columns grid, added after it, takes
            // everything below the bar.
            DockPanel.SetDock(statusHost, Dock.Top);
            layout.Children.Add(statusHost);

            // "*,*,*" gives three equal shares of the width after the two 20-pixel gaps are
            // removed.
            var columns = new Grid
            {
                Margin = new Thickness(20, 11, 20, 40),
                ColumnDefinitions = new ColumnDefinitions("*,*,*"),
                ColumnSpacing = 20,
            };
            layout.Children.Add(columns);

            // Orders card
            var ordersPanel = new DockPanel();
            // The card is a padded, rounded Border; the DockPanel inside it receives the title,
            // the bottom-docked items and the stats.
            var ordersCard = CreateCard(view, ordersPanel);
            Grid.SetColumn(ordersCard, 0);
            columns.Children.Add(ordersCard);

            // Order matters in this DockPanel. The title docks Top, then the history button and
            // the KYC banner dock Bottom in that order, so the button sits lowest with the banner
            // above it. The order stats, added last, fill the space between.
            ordersPanel.Children.Add(CreateTitle(view, "주문접수", 26));

            var historyButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Background = FindBrush(view, "Carrot500Brush"),
                Foreground = FindBrush(view, "Gray00Brush"),
                FontSize = 18,
                FontWeight = FontWeight.Bold,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(18, 12, 18, 12),
                CornerRadius = new CornerRadius(6),
                Cursor = new Cursor(StandardCursorType.Hand),
                BorderThickness = new Thickness(1, 1, 1, 3),
                Margin = new Thickness(0, 20, 0, 0),
                Content = new TextBlock { Text = "주문 내역 확인" },
            };
            DockPanel.SetDock(historyButton, Dock.Bottom);
            // Resolved against the view's DataContext, not OperationStatus, unlike the KYC button
            // below.
            historyButton.Bind(Button.CommandProperty, new Binding("NavigateToOrderManagementCommand"));
            ordersPanel.Children.Add(historyButton);

            var kycText = new StackPanel { Spacing = 4 };
            kycText.Children.Add(new TextBlock
            {
                Text = "KYC 인증 필요",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                Foreground = FindBrush(view, "Red950Brush"),
            });
            kycText.Children.Add(new TextBlock
            {
                Text = "정산을 위해 고객확인서(KYC) 인증을 완료해 주세요.",
                FontSize = 14,
                FontWeight = FontWeight.Normal,
                Foreground = FindBrush(view, "Red950Brush"),
                TextWrapping = TextWrapping.Wrap,
            });

            var kycButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = FindBrush(view, "BgLayerDefaultBrush"),
                BorderBrush = FindBrush(view, "Gray400Brush"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6),
                CornerRadius = new CornerRadius(4),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new TextBlock
                {
                    Text = "KYC 인증하기",
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    Foreground = FindBrush(view, "Gray900Brush"),
                },
            };
            // The path goes through OperationStatus because this button inherits the view's
            // DataContext, not the status bar's.
            kycButton.Bind(Button.CommandProperty, new Binding("OperationStatus.StartKycCommand"));

            var kycContent = new StackPanel { Spacing = 12 };
            kycContent.Children.Add(kycText);
            kycContent.Children.Add(kycButton);

            var kycBanner = new Border
            {
                Background = FindBrush(view, "RedAlpha50Brush"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20, 16, 20, 16),
                Margin = new Thickness(0, 20, 0, 0),
                Child = kycContent,
            };
            DockPanel.SetDock(kycBanner, Dock.Bottom);
            // The banner shows whenever KycRemainingDays is non-null. Its wording is fixed here and does
            // not come from the notice value.
            kycBanner.Bind(Visual.IsVisibleProperty, new Binding("OperationStatus.KycRemainingDays") { Converter = ObjectConverters.IsNotNull });
            ordersPanel.Children.Add(kycBanner);

            // Rows and 1-pixel dividers alternate, each carrying its own bottom margin for
            // spacing, so Spacing stays 0.
            var orderStats = new StackPanel { Margin = new Thickness(0, 30, 0, 0), Spacing = 0 };

            var acceptBadge = new Border
            {
                Background = FindBrush(view, "CarrotPrimaryBrush"),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2, 8, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "수락필요",
                    FontSize = 11,
                    FontWeight = FontWeight.Normal,
                    Foreground = FindBrush(view, "Gray00Brush"),
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Visibility uses the same NewOrderCount path that this row shows as text, and relies
            // on the binding to turn that value into a bool.
            acceptBadge.Bind(Visual.IsVisibleProperty, new Binding("NewOrderCount"));

            var newOrderLabel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The label group takes the star column, and the count from CreateRowValue goes to the
            // Auto column, which pushes the number to the right edge.
            Grid.SetColumn(newOrderLabel, 0);
            newOrderLabel.Children.Add(CreateRowLabel(view, "신규 주문"));
            newOrderLabel.Children.Add(acceptBadge);

            // A fixed height of 24 matches the rows built by CreateOrderRow, so all four rows line
            // up evenly.
            var newOrderRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 0, 14),
                Height = 24,
            };
            newOrderRow.Children.Add(newOrderLabel);
            newOrderRow.Children.Add(CreateRowValue(view, "NewOrderCount"));
            orderStats.Children.Add(newOrderRow);

            orderStats.Children.Add(CreateDivider(view, new Thickness(0, 0, 0, 18)));
            orderStats.Children.Add(CreateOrderRow(view, "조리 중 주문", "CookingOrderCount", new Thickness(0, 0, 0, 16)));
            orderStats.Children.Add(CreateDivider(view, new Thickness(0, 0, 0, 18)));
            orderStats.Children.Add(CreateOrderRow(view, "전달 완료 주문", "CompletedOrderCount", new Thickness(0, 0, 0, 16)));
            orderStats.Children.Add(CreateDivider(view, new Thickness(0, 0, 0, 18)));
            // The last row gets zero margin, so no gap trails after "취소 주문".
            orderStats.Children.Add(CreateOrderRow(view, "취소 주문", "CanceledOrderCount", new Thickness(0)));
            ordersPanel.Children.Add(orderStats);

            // Management card
            var managePanel = new DockPanel();
            // Second grid column; its DockPanel holds only the title and a menu list that fills
            // the rest.
            var manageCard = CreateCard(view, managePanel);
            Grid.SetColumn(manageCard, 1);
            columns.Children.Add(manageCard);

            managePanel.Children.Add(CreateTitle(view, "관리", 24));

            var menuList = new StackPanel { Margin = new Thickness(0, 18, 0, 0), Spacing = 0 };
            // The first two entries pass a null CommandParameter, so their commands receive null.
            menuList.Children.Add(CreateMenuButton(view, "품절관리", "NavigateToMenuManagementCommand", null));
            menuList.Children.Add(CreateDivider(view, new Thickness(0)));
            menuList.Children.Add(CreateMenuButton(view, "할인설정", "NavigateToStoreDiscountCommand", null));
            menuList.Children.Add(CreateDivider(view, new Thickness(0)));
            // Printing and alerts share NavigateToSettingsCommand. The parameter "printer" or "alert" is
            // the only thing that tells them apart.
            menuList.Children.Add(CreateMenuButton(view, "프린트", "NavigateToSettingsCommand", "printer"));
            menuList.Children.Add(CreateDivider(view, new Thickness(0)));
            menuList.Children.Add(CreateMenuButton(view, "알림 · 주문", "NavigateToSettingsCommand", "alert"));
            managePanel.Children.Add(menuList);

            // Right column
            var rightColumn = new Grid
            {
                Name = "RightColumn",
                RowDefinitions = new RowDefinitions("*,Auto,Auto"),
            };
            // Setting Name alone does not make the control findable; registering it in the scope
            // attached at the end does.
            nameScope.Register("RightColumn", rightColumn);
            Grid.SetColumn(rightColumn, 2);
            columns.Children.Add(rightColumn);

            // Notice card
            var noticePanel = new DockPanel { LastChildFill = true };
            var noticeCard = CreateCard(view, noticePanel);
            Grid.SetRow(noticeCard, 0);
            // The card stretches over the star row, while the guide card in row 1 and the update
            // banner in row 2 take only their own height below it.
            noticeCard.VerticalAlignment = VerticalAlignment.Stretch;
            // Row placement comes from Grid.SetRow, not from insertion order; the banner is added
            // before the guide card yet still lands in the bottom row.
            rightColumn.Children.Add(noticeCard);

            noticePanel.Children.Add(CreateTitle(view, "공지사항", 24));

            var pager = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,10,*"),
                Margin = new Thickness(0, 20, 0, 0),
            };
            // Docked Bottom before the list is added, so the pager stays under the notices.
            DockPanel.SetDock(pager, Dock.Bottom);
            // For disabled pager buttons, this style reaches into the button template's
            // ContentPresenter and replaces the theme's disabled fill with a transparent
            // background and a Divider2Brush border. A disabled arrow therefore keeps the same
            // outline and only loses its action.
            pager.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, TransparentBrush),
                    new Setter(ContentPresenter.BorderBrushProperty, FindStaticResource(view, "Divider2Brush")),
                },
            });
            // Columns 0 and 2 hold the buttons; column 1 is the fixed 10-pixel gap between them.
            pager.Children.Add(CreatePagerButton(view, 0, "NoticeList.PrevPageCommand", "/Assets/Icons/chevron_left_24.png"));
            pager.Children.Add(CreatePagerButton(view, 2, "NoticeList.NextPageCommand", "/Assets/Icons/chevron_right_24.png"));
            noticePanel.Children.Add(pager);

            // Top alignment keeps a short list pinned under the title rather than centered in the
            // filling space.
            var noticeList = new Panel
            {
                Margin = new Thickness(0, 30, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };

            var emptyNotice = new TextBlock
            {
                Text = "등록된 공지가 없어요",
                FontSize = 16,
                LetterSpacing = -0.16,
                Foreground = FindBrush(view, "Gray500Brush"),
                Height = 24,
            };
            // The empty-state text and the item list overlap in the same Panel. Only
            // NoticeList.IsEmpty decides whether the text shows.
            emptyNotice.Bind(Visual.IsVisibleProperty, new Binding("NoticeList.IsEmpty"));
            noticeList.Children.Add(emptyNotice);

            var noticeItems = new ItemsControl { Name = "NoticeItems" };
            // The same name is matched by the style selector that hides the last divider.
            nameScope.Register("NoticeItems", noticeItems);
            noticeItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("NoticeList.Notices"));
            // NthLastChild(0, 1) matches only the ContentPresenter that is last among its
            // siblings. Any Border classed noticeDivider inside that last item container is
            // hidden, so separators appear between notices but not after the final one. With a
            // single notice, that notice is also the last, so it shows no divider.
            noticeItems.Styles.Add(new Style(x => x.OfType<ItemsControl>().Name("NoticeItems").Child().OfType<ContentPresenter>().NthLastChild(0, 1).Descendant().OfType<Border>().Class("noticeDivider"))
            {
                Setters =
                {
                    new Setter(Visual.IsVisibleProperty, false),
                },
            });
            // Hovering a Button classed noticeRow would normally paint the theme's hover fill on
            // its presenter. This keeps it transparent.
            noticeItems.Styles.Add(new Style(x => x.OfType<Button>().Class("noticeRow").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, TransparentBrush),
                },
            });
            // Both template arguments, the item and the name scope, are ignored. Every item gets
            // fresh content from BuildNoticeItemContent, and its container supplies the item as
            // that content's DataContext.
            noticeItems.ItemTemplate = new FuncDataTemplate<object>((_, _) => view.BuildNoticeItemContent());
            noticeList.Children.Add(noticeItems);
            noticePanel.Children.Add(noticeList);

            // Update banner
            var updateInfoIcon = new Image
            {
                Source = LoadIcon("/Assets/Icons/info_circle_carrot_16.png"),
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A fixed tooltip string that does not come from AppUpdate.
            ToolTip.SetTip(updateInfoIcon, "최신 버전으로 업데이트가 필요해요");

            var updateRequired = new TextBlock
            {
                Text = "업데이트 필요",
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                LetterSpacing = -0.16,
                Foreground = FindBrush(view, "Carrot500Brush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // updateRequired and updateStatus are bound to opposite values of
            // AppUpdate.IsInProgress, so one text replaces the other in the same spot of the row.
            updateRequired.Bind(Visual.IsVisibleProperty, new Binding("!AppUpdate.IsInProgress"));

            var updateStatus = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                LetterSpacing = -0.14,
                Foreground = FindBrush(view, "Carrot500Brush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The short message, its tooltip and its visibility all come from AppUpdate, so the
            // row changes with the update state without code here.
            updateStatus.Bind(TextBlock.TextProperty, new Binding("AppUpdate.RestartStatusShortMessage"));
            updateStatus.Bind(ToolTip.TipProperty, new Binding("AppUpdate.RestartStatusTooltip"));
            updateStatus.Bind(Visual.IsVisibleProperty, new Binding("AppUpdate.IsInProgress"));

            var updateMessage = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(updateMessage, 0);
            updateMessage.Children.Add(updateInfoIcon);
            updateMessage.Children.Add(updateRequired);
            updateMessage.Children.Add(updateStatus);

            var updateButton = new Button
            {
                Name = "UpdateButton",
                Height = 35,
                Background = TransparentBrush,
                BorderBrush = FindBrush(view, "Gray400Brush"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 0, 14, 0),
                CornerRadius = new CornerRadius(6),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Content = new TextBlock
                {
                    Text = "업데이트",
                    FontSize = 14,
                    FontWeight = FontWeight.Bold,
                    Foreground = FindBrush(view, "Gray900Brush"),
                },
            };
            nameScope.Register("UpdateButton", updateButton);
            Grid.SetColumn(updateButton, 1);
            // The class scopes the state styles added below to this button only.
            updateButton.Classes.Add("updateAction");
            updateButton.Bind(Button.CommandProperty, new Binding("AppUpdate.RestartCommand"));
            // Enabling follows AppUpdate.IsApplying, not IsInProgress, so the button can be disabled by a
            // different flag than the one that swaps the message text.
            updateButton.Bind(InputElement.IsEnabledProperty, new Binding("!AppUpdate.IsApplying"));
            // Shares its tooltip with the status text, so hovering either shows the same restart
            // detail.
            updateButton.Bind(ToolTip.TipProperty, new Binding("AppUpdate.RestartStatusTooltip"));
            // One style is added per pseudo-class. Each forces the template's presenter back to a
            // transparent background and the Gray400 border, so hovered, pressed and disabled look
            // the same as the resting state set directly on the button.
            foreach (var state in new[] { ":pointerover", ":pressed", ":disabled" })
            {
                updateButton.Styles.Add(new Style(x => x.OfType<Button>().Class("updateAction").Class(state).Template().OfType<ContentPresenter>())
                {
                    Setters =
                    {
                        new Setter(ContentPresenter.BackgroundProperty, TransparentBrush),
                        new Setter(ContentPresenter.BorderBrushProperty, FindStaticResource(view, "Gray400Brush")),
                    },
                });
            }

            // The message takes the star column and the button the Auto column, which keeps the
            // button at the right edge at its natural width.
            var updateLayout = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            updateLayout.Children.Add(updateMessage);
            updateLayout.Children.Add(updateButton);

            var updateBanner = new Border
            {
                Name = "UpdateBanner",
                Margin = new Thickness(0, 20, 0, 0),
                Height = 60,
                Background = FindBrush(view, "BgLayerDefaultBrush"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(40, 0, 40, 0),
                Child = updateLayout,
            };
            nameScope.Register("UpdateBanner", updateBanner);
            Grid.SetRow(updateBanner, 2);
            // When IsUpdateRequired is false the banner is hidden, and the Auto row it occupies
            // collapses.
            updateBanner.Bind(Visual.IsVisibleProperty, new Binding("AppUpdate.IsUpdateRequired"));
            rightColumn.Children.Add(updateBanner);

            // Usage guide card
            var guideContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
            };
            guideContent.Children.Add(new Image
            {
                Source = LoadIcon("/Assets/Icons/fork_spoon_bag_20.png"),
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
            });
            guideContent.Children.Add(CreateRowLabel(view, "POS 사용 가이드"));

            // A Button styled as a card makes the whole area clickable. Left content alignment
            // keeps the icon and label at the start instead of centered.
            var guideCard = new Button
            {
                Name = "PosGuideCard",
                Margin = new Thickness(0, 20, 0, 0),
                Height = 60,
                Background = FindBrush(view, "BgLayerDefaultBrush"),
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(40, 20, 40, 20),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = guideContent,
            };
            nameScope.Register("PosGuideCard", guideCard);
            Grid.SetRow(guideCard, 1);
            guideCard.Bind(Button.CommandProperty, new Binding("OpenPosGuideCommand"));
            rightColumn.Children.Add(guideCard);

            // Temporary closing dialog
            var closeDialog = new TempCloseDialog();
            // Gets the same OperationStatus DataContext as the status bar. It is added to the root
            // Panel after the layout, so it draws over all the cards.
            closeDialog.Bind(StyledElement.DataContextProperty, new Binding("OperationStatus"));
            root.Children.Add(closeDialog);

            view.EndInit();

            // Attaching the scope makes the registered names resolvable from the view. Complete
            // then seals the scope, and any later Register call on it throws.
            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// First asks the view's own resource lookup; if that finds nothing, it asks the current
        /// Application. The result is an untyped object, which lets style setters take it directly.
        /// </summary>
        private static object? FindStaticResource(HomeView view, string key)
        {
            if (view.TryFindResource(key, out var value))
                return value;
            return Application.Current?.FindResource(key);
        }

        private static IBrush? FindBrush(HomeView view, string key)
        {
            // The "as" cast turns a missing key, or a value that is not a brush, into null.
            return FindStaticResource(view, key) as IBrush;
        }

        /// <summary>
        /// Each call opens the asset stream and decodes a new Bitmap, so every menu chevron is
        /// loaded separately. AssetLoader.Open throws if the path does not exist, which would stop
        /// the view from being built.
        /// </summary>
        private static Bitmap LoadIcon(string path)
        {
            return new Bitmap(AssetLoader.Open(new Uri(AssetBase + path)));
        }

        /// <summary>
        /// Padding of 40 on the sides and top and 30 at the bottom is shared by all three main
        /// cards and the notice card.
        /// </summary>
        private static Border CreateCard(HomeView view, Control child)
        {
            return new Border
            {
                Background = FindBrush(view, "BgLayerDefaultBrush"),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(40, 40, 40, 30),
                Child = child,
            };
        }

        private static TextBlock CreateTitle(HomeView view, string text, double fontSize)
        {
            var title = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = FontWeight.Bold,
                Foreground = FindBrush(view, "Gray900Brush"),
            };
            // The title docks Top, so callers add it first to their DockPanel to put it above
            // everything else.
            DockPanel.SetDock(title, Dock.Top);
            return title;
        }

        private static TextBlock CreateRowLabel(HomeView view, string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                LetterSpacing = -0.16,
                Foreground = FindBrush(view, "Gray700Brush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        /// <summary>
        /// Designed for the Auto column of a "*,Auto" row. Its text is bound to valuePath relative
        /// to the inherited DataContext, so "NewOrderCount" shows the view model's value.
        /// </summary>
        private static TextBlock CreateRowValue(HomeView view, string valuePath)
        {
            var value = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.Bold,
                LetterSpacing = -0.16,
                Foreground = FindBrush(view, "Carrot500Brush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(value, 1);
            value.Bind(TextBlock.TextProperty, new Binding(valuePath));
            return value;
        }

        /// <summary>
        /// Builds a 24-pixel row with the label in the star column and the bound count in the Auto
        /// column. For example, ("취소 주문", "CanceledOrderCount", zero margin) yields the final stats
        /// row with no bottom gap.
        /// </summary>
        private static Grid CreateOrderRow(HomeView view, string title, string countPath, Thickness margin)
        {
            var label = CreateRowLabel(view, title);
            Grid.SetColumn(label, 0);

            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = margin,
                Height = 24,
            };
            row.Children.Add(label);
            row.Children.Add(CreateRowValue(view, countPath));
            return row;
        }

        /// <summary>
        /// A 1-pixel-high Border filled with Divider2Brush acts as a horizontal rule. The margin
        /// decides the space below it.
        /// </summary>
        private static Border CreateDivider(HomeView view, Thickness margin)
        {
            return new Border
            {
                Background = FindBrush(view, "Divider2Brush"),
                Height = 1,
                Margin = margin,
            };
        }

        /// <summary>
        /// The command is bound by path while the parameter is a fixed value. This is what lets two
        /// buttons share one command yet pass "printer" or "alert".
        /// </summary>
        private static Button CreateMenuButton(HomeView view, string title, string commandPath, object? commandParameter)
        {
            var label = CreateRowLabel(view, title);
            Grid.SetColumn(label, 0);

            var chevron = new Image
            {
                Source = LoadIcon("/Assets/Icons/chevron_right_20.png"),
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(chevron, 1);

            var content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Height = 24,
            };
            content.Children.Add(label);
            content.Children.Add(chevron);

            // Transparent and borderless, stretched to the card width, with 16 pixels above and
            // below the 24-pixel content. Each item is therefore 56 pixels tall.
            var button = new Button
            {
                Background = TransparentBrush,
                BorderThickness = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0, 16, 0, 16),
                CommandParameter = commandParameter,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = content,
            };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        /// <summary>
        /// The column argument places the button in the pager grid: 0 for previous and 2 for next.
        /// The pager's own style takes over its look when the bound command disables it.
        /// </summary>
        private static Button CreatePagerButton(HomeView view, int column, string commandPath, string iconPath)
        {
            var button = new Button
            {
                Background = TransparentBrush,
                BorderBrush = FindBrush(view, "Divider2Brush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Height = 48,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                Content = new Image
                {
                    Source = LoadIcon(iconPath),
                    Width = 24,
                    Height = 24,
                },
            };
            Grid.SetColumn(button, column);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }
    }
}
