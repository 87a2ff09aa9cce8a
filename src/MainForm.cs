/*
 * The main window of an accessible internet radio player: a menu with keyboard shortcuts, four
 * station lists on tabs, a panel showing what is playing, and a status line whose text is also
 * spoken. Stations reach the lists from saved files, from the catalog or from the station API, and
 * choosing one hands it either to the local player or, while casting, to a cast device. Every
 * choice is recorded in the history and in the last-station settings. Favorites are saved on each
 * change and merged with an online copy when sync is on. Slow work runs on background tasks whose
 * results come back to the window through BeginInvoke, and a one-second clock drives the sleep
 * timer, the alarm and links passed in by a second launch.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RadioGo
{
    /// <summary>
    /// The Radio Go window. This is what the person using Radio Go sees.
    /// </summary>
    /// <remarks>
    /// Everything can be reached from the menu, with a keyboard, and with a screen reader.
    /// </remarks>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Tab indices. They must match the order the four pages are added in the constructor,
        /// because CurrentList and GoTab map them straight to SelectedIndex.
        /// </summary>
        private const int TabFavorites = 0;
        private const int TabCountries = 1;
        private const int TabSearch = 2;
        private const int TabHistory = 3;

        /// <summary>
        /// Loaded once and shared with the player and the dialogs. Changes made here reach disk
        /// only where cfg.Save is called, including on closing.
        /// </summary>
        private readonly Settings cfg;
        private readonly Player player;

        private readonly TabControl tabs;
        private readonly ListBox favList;
        private readonly ListBox countryList;
        private readonly ListBox searchList;
        private readonly ListBox historyList;
        private readonly TextBox searchBox;
        private readonly Label statusLabel;
        private readonly Label nowName;
        private readonly Label nowStatus;
        private readonly ToolStripMenuItem muteItem;
        private readonly ToolStripMenuItem recordItem;
        private readonly Timer clock;

        /// <summary>
        /// Same order as the items in favList. MoveFavorite and ToggleFavorite use
        /// favList.SelectedIndex as an index into this list, so the two must be refilled together.
        /// </summary>
        private List<Station> favorites;
        /// <summary>
        /// Newest first, at most 50 entries (see AddHistory).
        /// </summary>
        private List<Station> history;
        /// <summary>
        /// The country list is fetched only once it is needed. Set again to false by RefreshCatalog
        /// when a newer catalog should rebuild the root level.
        /// </summary>
        private bool countriesLoaded;
        /// <summary>
        /// True while a RunLoad job is running. Only one list load can run at a time, and a second
        /// request is refused rather than queued.
        /// </summary>
        private bool loading;
        /// <summary>
        /// When the sleep timer stops the radio. Null means the timer is off. Tick compares it with
        /// the clock every second.
        /// </summary>
        private DateTime? sleepEnd;
        /// <summary>
        /// The most recent catalog download. RunLoad waits on it when the catalog is not yet ready.
        /// </summary>
        private Task catalogTask;
        /// <summary>
        /// Set by GoTab around its own change of tab, so the SelectedIndexChanged handler leaves
        /// focus to GoTab.
        /// </summary>
        private bool explicitTab;
        /// <summary>
        /// typedAt and typed hold the letters typed quickly in a list, for ListKeyPress.
        /// </summary>
        private DateTime typedAt;
        private string typed = "";
        /// <summary>
        /// A link handed over before StartOnline runs. StartOnline opens it and clears it.
        /// </summary>
        private string pendingLink;
        /// <summary>
        /// A news item that could not be shown yet. The Activated handler shows it when the window
        /// comes back.
        /// </summary>
        private bool newsWaiting;
        /// <summary>
        /// The stack of groups opened in the Countries tab. It is empty at the root, and the last
        /// entry is the level on screen. Backspace pops it in GoBack.
        /// </summary>
        private readonly List<Group> countryPath = new List<Group>();
        /// <summary>
        /// The countries from the last LoadCountries, kept so the root level can be rebuilt without
        /// asking again.
        /// </summary>
        private List<Group> countryGroups = new List<Group>();

        public MainForm()
        {
            // The settings must be loaded before anything else, because the menu lambdas, the
            // player and OnLoad all read cfg.
            cfg = Settings.Load();
            Text = "Radio Go";
            Font = new Font("Segoe UI", 10F);
            Size = new Size(880, 660);
            MinimumSize = new Size(640, 480);
            StartPosition = FormStartPosition.CenterScreen;
            // With KeyPreview off, keys go to the focused control first. The list shortcuts live
            // in ListKeyDown and ProcessCmdKey rather than in a form-wide key handler.
            KeyPreview = false;

            // The menu. The keyboard shortcuts are the ones a blind person would use.
            var menu = new MenuStrip();
            var fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add(Item("&Add a station by link...", Keys.Control | Keys.N, (o, e) => AddByLink()));
            fileMenu.DropDownItems.Add(Item("Add or remove &favorite", Keys.Control | Keys.D, (o, e) => ToggleFavorite()));
            fileMenu.DropDownItems.Add(Item("&Settings...", Keys.Control | Keys.P, (o, e) => ShowSettings()));
            fileMenu.DropDownItems.Add(Item("Open the &recordings folder", Keys.None, (o, e) => OpenFolder(cfg.RecordDir)));
            fileMenu.DropDownItems.Add(Item("&Weather place...", Keys.None, (o, e) => ChooseWeatherPlace()));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(Item("S&ync favorites...", Keys.Control | Keys.Shift | Keys.Y, (o, e) => ShowSync()));
            fileMenu.DropDownItems.Add(Item("S&hare the station (copy a link)", Keys.Control | Keys.Shift | Keys.S, (o, e) => ShareStation()));
            fileMenu.DropDownItems.Add(Item("Report a &broken station...", Keys.Control | Keys.Shift | Keys.B, (o, e) => ReportStation()));
            fileMenu.DropDownItems.Add(Item("Request a s&tation...", Keys.Control | Keys.Shift | Keys.Q, (o, e) => RequestStation()));
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add(Item("E&xit", Keys.Alt | Keys.F4, (o, e) => Close()));

            var playMenu = new ToolStripMenuItem("&Playback");
            // Space has no real shortcut here. ShortcutKeyDisplayString only shows the word in the
            // menu, and the key itself is handled by ListKeyDown on each list. This leaves Space
            // free for typing in the search box.
            var playItem = Item("&Play or stop", Keys.None, (o, e) => PlayOrStop());
            playItem.ShortcutKeyDisplayString = "Space";
            playMenu.DropDownItems.Add(playItem);
            playMenu.DropDownItems.Add(Item("Volume &up", Keys.Control | Keys.Up, (o, e) => ChangeVolume(+5)));
            playMenu.DropDownItems.Add(Item("Volume &down", Keys.Control | Keys.Down, (o, e) => ChangeVolume(-5)));
            playMenu.DropDownItems.Add(Item("Volume up a &little", Keys.Control | Keys.Shift | Keys.Up, (o, e) => ChangeVolume(+1)));
            playMenu.DropDownItems.Add(Item("Volume down a l&ittle", Keys.Control | Keys.Shift | Keys.Down, (o, e) => ChangeVolume(-1)));
            muteItem = Item("&Mute", Keys.Control | Keys.M, (o, e) => ToggleMute());
            playMenu.DropDownItems.Add(muteItem);
            playMenu.DropDownItems.Add(Item("Say the station &name", Keys.F2, (o, e) => SayStation()));
            playMenu.DropDownItems.Add(Item("Sound &output device...", Keys.Control | Keys.Shift | Keys.O, (o, e) => ChooseOutput()));
            playMenu.DropDownItems.Add(new ToolStripSeparator());
            recordItem = Item("&Record", Keys.Control | Keys.R, (o, e) => ToggleRecord());
            playMenu.DropDownItems.Add(recordItem);
            playMenu.DropDownItems.Add(Item("&Sleep timer...", Keys.Control | Keys.T, (o, e) => ShowSleep()));
            playMenu.DropDownItems.Add(Item("&Alarm...", Keys.Control | Keys.L, (o, e) => ShowAlarm()));
            playMenu.DropDownItems.Add(new ToolStripSeparator());
            playMenu.DropDownItems.Add(Item("&Voice command", Keys.F3, (o, e) => Listen()));
            playMenu.DropDownItems.Add(Item("&Cast to a TV or speaker...", Keys.Control | Keys.K, (o, e) => ShowCast()));

            var viewMenu = new ToolStripMenuItem("&View");
            // Ctrl+1 to Ctrl+4 follow the tab indices 0 to 3 defined above.
            viewMenu.DropDownItems.Add(Item("&Favorites", Keys.Control | Keys.D1, (o, e) => GoTab(TabFavorites)));
            viewMenu.DropDownItems.Add(Item("&Countries", Keys.Control | Keys.D2, (o, e) => GoTab(TabCountries)));
            viewMenu.DropDownItems.Add(Item("&Search", Keys.Control | Keys.D3, (o, e) => GoTab(TabSearch)));
            viewMenu.DropDownItems.Add(Item("&History", Keys.Control | Keys.D4, (o, e) => GoTab(TabHistory)));
            viewMenu.DropDownItems.Add(Item("&Weather", Keys.F6, (o, e) => SayWeather()));
            // Puts the caret in the search box with its old words selected, so typing replaces
            // them.
            viewMenu.DropDownItems.Add(Item("Search &again", Keys.Control | Keys.F, (o, e) => { GoTab(TabSearch); searchBox.Focus(); searchBox.SelectAll(); }));

            var helpMenu = new ToolStripMenuItem("&Help");
            helpMenu.DropDownItems.Add(Item("&Read me (how to use Radio Go)", Keys.F1, (o, e) => OpenText("README.txt")));
            helpMenu.DropDownItems.Add(Item("&License", Keys.None, (o, e) => OpenText("LICENSE.txt")));
            helpMenu.DropDownItems.Add(Item("&Third-party notices", Keys.None, (o, e) => OpenText("THIRD-PARTY-NOTICES.txt")));
            // The news request goes to a background task. ShowNews itself moves the answer back to
            // the window, and passing true makes it report even "no news".
            helpMenu.DropDownItems.Add(Item("&News from PriraRa", Keys.None, (o, e) =>
            {
                SayStatus("Getting the news...");
                Task.Run(() => ShowNews(true));
            }));
            helpMenu.DropDownItems.Add(Item("&Support PriraRa (donate)", Keys.None, (o, e) => Donate()));
            helpMenu.DropDownItems.Add(Item("Check for &updates", Keys.None, (o, e) => CheckUpdates(true)));
            helpMenu.DropDownItems.Add(Item("&About Radio Go", Keys.None, (o, e) => About()));

            menu.Items.AddRange(new ToolStripItem[] { fileMenu, playMenu, viewMenu, helpMenu });
            menu.AccessibleName = "Menu";
            MainMenuStrip = menu;

            // The tabs
            tabs = new ThemedTabs { Dock = DockStyle.Fill, AccessibleName = "Station lists" };
            favList = NewList("Favorites");
            countryList = NewList("Countries");
            historyList = NewList("History");

            searchList = NewList("Search results");
            // The TextBox has no label of its own in the accessibility tree, so the full
            // instruction is in AccessibleName for screen readers.
            searchBox = new TextBox { Dock = DockStyle.Top, AccessibleName = "Search for a station by name. Type words and press Enter." };
            searchBox.KeyDown += (o, e) =>
            {
                // Enter is swallowed, so no ding sounds from a single-line text box, and the
                // search runs instead.
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    DoSearch();
                }
            };
            // The & in the text makes Alt+N a mnemonic. A Windows Forms label passes its mnemonic
            // on to the next control in tab order, which is the search box once TabIndex is set to
            // 0, 1 and 2 below.
            var searchLabel = new Label
            {
                Text = "Search for a station by &name, then press Enter:",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 26
            };

            tabs.TabPages.Add(Page("Favorites", favList));
            tabs.TabPages.Add(Page("Countries", countryList));
            var searchPage = Page("Search", searchList);
            // Both are docked to the top. The one added later is docked first, so the label ends
            // up above the search box and the list fills what is left.
            searchPage.Controls.Add(searchBox);
            searchPage.Controls.Add(searchLabel);
            searchLabel.TabIndex = 0;
            searchBox.TabIndex = 1;
            searchList.TabIndex = 2;
            tabs.TabPages.Add(searchPage);
            tabs.TabPages.Add(Page("History", historyList));

            // When you open a tab by touch or mouse, the list comes ready and ready to type.
            tabs.SelectedIndexChanged += (o, e) =>
            {
                // There are three cases. GoTab is in charge, so this only loads and GoTab moves
                // the focus. Focus is on the tab strip itself (for example Ctrl+Tab), so the
                // countries load quietly and focus stays on the strip. Otherwise focus moves into
                // the new tab's list or search box.
                if (explicitTab)
                {
                    PrepareTab(false);
                }
                else if (tabs.Focused)
                {
                    PrepareTab(true);
                }
                else
                {
                    PrepareTab(false);
                    FocusTab();
                }
            };

            // The countries need the internet, so they are loaded only when asked for.
            countryList.Enter += (o, e) =>
            {
                // Entering the list by Tab or a click starts the first load. The loading check
                // stops a second load starting while one is running.
                if (!countriesLoaded && !loading) LoadCountries();
            };

            statusLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                Text = "Ready",
                TextAlign = ContentAlignment.MiddleLeft,
                AccessibleName = "Status",
                Padding = new Padding(12, 0, 0, 0)
            };

            // The panel at the top that always says what is playing.
            var nowPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 96,
                BackColor = Theme.Navy,
                Padding = new Padding(16, 10, 16, 10),
                Tag = "brand"
            };
            // The logo sits on the left of this panel and is docked first, so it takes
            // the full height of the panel. The text then fills the space beside it.
            var logo = new PictureBox
            {
                Dock = DockStyle.Left,
                Width = 250,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = Theme.Picture("logo-dark.png"),
                AccessibleName = "Radio Go",
                AccessibleRole = AccessibleRole.Graphic
            };
            // Three rows: two sized to their text and a last one taking the remaining height, so
            // the caption and the station name sit at the top.
            var textArea = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                BackColor = Theme.Navy,
                Padding = new Padding(24, 4, 0, 0)
            };
            textArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            textArea.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            textArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            textArea.Controls.Add(new Label
            {
                Text = "NOW PLAYING",
                AutoSize = true,
                ForeColor = Color.FromArgb(184, 196, 214),
                Font = new Font("Segoe UI", 8.5F, FontStyle.Bold),
                Margin = new Padding(0)
            });
            nowName = new Label
            {
                Text = "Nothing playing",
                AutoSize = true,
                ForeColor = Theme.White,
                Font = new Font("Segoe UI Semibold", 14F),
                Margin = new Padding(0, 2, 0, 0),
                AccessibleName = "Now playing"
            };
            nowStatus = new Label
            {
                Text = "Choose a station and press Enter",
                AutoSize = true,
                ForeColor = Theme.Cyan,
                Font = new Font("Segoe UI", 10F),
                Margin = new Padding(0, 2, 0, 0)
            };
            // The caption went in first, so a single column with three rows gives the order
            // caption, station name, status.
            textArea.Controls.Add(nowName);
            textArea.Controls.Add(nowStatus);
            nowPanel.Controls.Add(textArea);
            nowPanel.Controls.Add(logo);

            // Docked controls are laid out in reverse z-order, and later additions sit lower. So
            // the menu docks first at the very top, then the now-playing panel under it, then the
            // status line at the bottom, and the tabs fill the rest.
            Controls.Add(tabs);
            Controls.Add(statusLabel);
            Controls.Add(nowPanel);
            Controls.Add(menu);
            Theme.Apply(this);
            // These two are set after Theme.Apply, so they are not replaced by whatever Apply
            // gives every label.
            statusLabel.BackColor = Theme.Surface;
            statusLabel.ForeColor = Theme.SubText;

            // The player takes this window and the shared settings. Its messages are spoken
            // through SayStatus, and any change of state repaints the title and panel through
            // RefreshState.
            player = new Player(this, cfg);
            player.Message += SayStatus;
            player.Changed += RefreshState;

            // One-second ticks drive Tick. The clock is only started at the end of OnLoad, once
            // the lists and the player exist.
            clock = new Timer { Interval = 1000 };
            clock.Tick += (o, e) => Tick();
        }

        /// <summary>
        /// Builds a menu item with a click handler. Keys.None leaves ShortcutKeys unset, so those
        /// items are reached only through the menu or their &amp; letters.
        /// </summary>
        private ToolStripMenuItem Item(string text, Keys keys, EventHandler click)
        {
            var item = new ToolStripMenuItem(text);
            if (keys != Keys.None) item.ShortcutKeys = keys;
            item.Click += click;
            return item;
        }

        /// <summary>
        /// Wraps a control in a new tab page with the given title. The control is added as the
        /// page's only child; the search page gets more controls afterwards.
        /// </summary>
        private static TabPage Page(string title, Control content)
        {
            var page = new TabPage(title) { UseVisualStyleBackColor = true };
            page.Controls.Add(content);
            return page;
        }

        /// <summary>
        /// Builds one station list with the shared look and key handling. Items are owner-drawn at
        /// a fixed 32-pixel height by Theme.DrawListItem. IntegralHeight is off, so the list fills
        /// its tab exactly instead of snapping to whole rows.
        /// </summary>
        private ListBox NewList(string name)
        {
            var list = new ListBox
            {
                Dock = DockStyle.Fill,
                AccessibleName = name,
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 32
            };
            list.DrawItem += Theme.DrawListItem;
            // Repaints on every focus change, so the owner-drawn rows are drawn again whenever the
            // list gains or loses focus.
            list.GotFocus += (o, e) => list.Invalidate();
            list.LostFocus += (o, e) => list.Invalidate();
            list.KeyDown += ListKeyDown;
            // The arrows, Home, End, Page Up and Page Down do what they normally do.
            // All other keys jump to a station by its first letters.
            list.KeyPress += ListKeyPress;
            // A double-click does the same as Enter: it plays a station or opens a group.
            list.DoubleClick += (o, e) => Activate(list);
            return list;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Set before the first spoken message, which can come from the sound check just below.
            Speech.Owner = this;
            string soundProblem;
            // When the player cannot start, the window still opens. StartStation later checks
            // player.Ready and refuses to play.
            if (!player.Start(out soundProblem))
            {
                MessageBox.Show(this, soundProblem + "\r\n\r\nRadio Go cannot play sound until this is fixed.",
                    "Radio Go", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            favorites = Storage.LoadStations(Storage.FavoritesFile);
            // The missing-file check runs after LoadStations, which then gave an empty or default
            // list. SaveFavorites creates the file, so the sample station is added only on the
            // first run, or again if the save failed.
            if (!File.Exists(Storage.FavoritesFile))
            {
                // A first favorite, so the person using it sees how favorites work.
                favorites.Add(new Station { Name = "Shine Radio", Url = "https://prirara.example/listen/shineradio", Country = "Philippines", Genres = "Christian" });
                SaveFavorites();
            }
            history = Storage.LoadStations(Storage.HistoryFile);
            FillStations(favList, favorites, true);
            FillStations(historyList, history, true);

            if (!Storage.FolderWritable())
            {
                MessageBox.Show(this,
                    "Radio Go cannot save in its folder:\r\n" + Storage.AppDir +
                    "\r\n\r\nYour favorites and settings will not be kept." +
                    " Please put the Radio Go folder somewhere you can write, for example your Desktop or Documents.",
                    "Radio Go", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Overrides from the settings go in before LoadCache and any download, so both use the
            // chosen addresses. An empty setting keeps the built-in one.
            if (cfg.CatalogUrl.Length > 0) Catalog.Url = cfg.CatalogUrl;
            if (cfg.ApiUrl.Length > 0) Online.Base = cfg.ApiUrl;
            Catalog.LoadCache();
            if (Catalog.NeedsRefresh) RefreshCatalog();

            // Clamped against the tab count so an out-of-range saved value still picks a real tab.
            // For example, a stored 7 with 4 tabs becomes 3, History.
            tabs.SelectedIndex = Math.Min(cfg.LastTab, tabs.TabCount - 1);
            // Quiet, because at startup the countries load without being announced.
            PrepareTab(true);
            FocusTab();
            RefreshState();
            clock.Start();

            // The last station is rebuilt from the three settings written by StartStation. It is
            // only started when a URL was saved.
            if (cfg.PlayLastOnStart && cfg.LastUrl.Length > 0)
            {
                StartStation(new Station { Name = cfg.LastName, Url = cfg.LastUrl, Country = cfg.LastCountry });
            }
            if (cfg.CheckUpdates) CheckUpdates(false);
            // Runs last: link registration, sync, the news delay and any pending shared link all
            // need the lists and the player to be ready.
            StartOnline();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The open tab is stored so OnLoad can reopen it. cfg.Save also writes the last
            // station recorded by StartStation.
            cfg.LastTab = tabs.SelectedIndex;
            cfg.Save();
            clock.Stop();
            // The cast device and the voice input are created only on demand, so either may still
            // be null here.
            if (casting != null) casting.Close();
            if (voice != null) voice.Dispose();
            player.Dispose();
            base.OnFormClosing(e);
        }

        // --- Tabs ---------------------------------------------------------------------

        private ListBox CurrentList()
        {
            // Maps the tab in front to its list. Any index other than the first three gives the
            // history list.
            switch (tabs.SelectedIndex)
            {
                case TabFavorites: return favList;
                case TabCountries: return countryList;
                case TabSearch: return searchList;
                default: return historyList;
            }
        }

        /// <summary>
        /// Selects a tab from the View menu and moves focus into it. wasFocused is worked out
        /// before anything changes; it is true only when that tab was already in front with focus
        /// inside it. Only in that case, where the selection does not change, is the tab's name
        /// spoken.
        /// </summary>
        private void GoTab(int i)
        {
            var wasFocused = tabs.SelectedIndex == i && (CurrentList().Focused || (i == TabSearch && searchBox.Focused));
            explicitTab = true;
            // Selecting the tab already in front raises no SelectedIndexChanged, so the countries
            // load is started here instead.
            if (tabs.SelectedIndex == i)
            {
                PrepareTab(false);
            }
            else
            {
                tabs.SelectedIndex = i;
            }
            explicitTab = false;
            FocusTab();
            if (wasFocused)
            {
                SayStatus(tabs.TabPages[i].Text);
            }
        }

        // Loads the countries a tab needs. quiet says whether to announce it.
        private void PrepareTab(bool quiet)
        {
            // Only the Countries tab needs loading. The other lists are filled from files or by
            // searching.
            if (tabs.SelectedIndex == TabCountries && !countriesLoaded) LoadCountries(quiet);
        }

        // Puts the keyboard cursor ready to type in the tab in front.
        private void FocusTab()
        {
            var list = CurrentList();
            // An empty search tab has nothing to select, so the caret goes to the search box
            // instead.
            if (tabs.SelectedIndex == TabSearch && searchList.Items.Count == 0)
            {
                searchBox.Focus();
                return;
            }
            list.Focus();
            // Gives a list with items but no selection its first row, so the arrow keys and Enter
            // act on something straight away.
            if (list.Items.Count > 0 && list.SelectedIndex < 0)
            {
                list.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Refills a list box with Copy results of the given stations. ShowCountry is set on those
        /// copies only, so callers can show a country in one list and hide it in another. The first
        /// row is selected, which callers that keep a position then overwrite.
        /// </summary>
        private static void FillStations(ListBox l, List<Station> list, bool showCountry)
        {
            // BeginUpdate and EndUpdate hold back repainting while the items are replaced, so the
            // list is drawn once.
            l.BeginUpdate();
            l.Items.Clear();
            foreach (var s in list)
            {
                var x = s.Copy();
                x.ShowCountry = showCountry;
                l.Items.Add(x);
            }
            l.EndUpdate();
            if (l.Items.Count > 0) l.SelectedIndex = 0;
        }

        /// <summary>
        /// Same as FillStations for groups, except that the group objects go into the list box as
        /// they are.
        /// </summary>
        private static void FillGroups(ListBox l, List<Group> list)
        {
            l.BeginUpdate();
            l.Items.Clear();
            foreach (var g in list) l.Items.Add(g);
            l.EndUpdate();
            if (l.Items.Count > 0) l.SelectedIndex = 0;
        }

        // --- Keys ---------------------------------------------------------------------

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // In the favorites list, Ctrl+Up and Ctrl+Down move a favorite, as ListKeyDown means
            // them to, ahead of the volume shortcuts of the menu.
            if (favList.Focused && (keyData == (Keys.Control | Keys.Up) || keyData == (Keys.Control | Keys.Down)))
            {
                // ProcessCmdKey runs before the menu's shortcut keys are matched. Handling the key
                // here and returning true keeps Ctrl+Up and Ctrl+Down from changing the volume
                // while the favorites list has focus.
                MoveFavorite(keyData == (Keys.Control | Keys.Up) ? -1 : +1);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Shared by all four lists. Each key is handled only without modifiers, and
        /// SuppressKeyPress keeps the key from reaching the list or ListKeyPress as a character.
        /// </summary>
        private void ListKeyDown(object sender, KeyEventArgs e)
        {
            var list = (ListBox)sender;
            if (e.KeyCode == Keys.Enter && e.Modifiers == Keys.None)
            {
                e.SuppressKeyPress = true;
                Activate(list);
                return;
            }
            if (e.KeyCode == Keys.Space && e.Modifiers == Keys.None)
            {
                e.SuppressKeyPress = true;
                PlayOrStop();
                return;
            }
            if (e.KeyCode == Keys.Back && e.Modifiers == Keys.None)
            {
                e.SuppressKeyPress = true;
                GoBack(list);
                return;
            }
            if (e.KeyCode == Keys.Delete && e.Modifiers == Keys.None)
            {
                e.SuppressKeyPress = true;
                DeleteItem(list);
                return;
            }
            // Ctrl+Up and Ctrl+Down move a favorite up and down the list
            if (list == favList && e.Modifiers == Keys.Control)
            {
                if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
                {
                    e.SuppressKeyPress = true;
                    MoveFavorite(e.KeyCode == Keys.Up ? -1 : +1);
                }
            }
        }

        /// <summary>
        /// Type-ahead over the list items, matched against the start of each item's name with
        /// current-culture case-insensitive comparison.
        /// </summary>
        private void ListKeyPress(object sender, KeyPressEventArgs e)
        {
            var list = (ListBox)sender;
            if (char.IsControl(e.KeyChar) || e.KeyChar == ' ')
            {
                // Space plays or stops; everything else is left alone
                e.Handled = e.KeyChar == ' ';
                return;
            }
            e.Handled = true;

            // Letters typed quickly form one word to look for. A single letter jumps
            // to the next station that starts with it. Pausing for a moment starts
            // a new word.
            if ((DateTime.Now - typedAt).TotalMilliseconds > 900) typed = "";
            typedAt = DateTime.Now;
            typed += e.KeyChar;

            // A single letter starts one row past the selection, so pressing L again moves on to
            // the next L station. A longer word starts at the current row, so a row that still
            // matches stays selected. With row 3 selected, L searches from 4, while "lo" searches
            // from 3.
            int start = Math.Max(0, list.SelectedIndex);
            if (typed.Length == 1) start += 1;

            for (int n = 0; n < list.Items.Count; n++)
            {
                // The modulo wraps around. With 10 items and a start of 8, the rows tried are 8,
                // 9, 0, 1 and on up to 7.
                int i = (start + n) % list.Items.Count;
                var s = list.Items[i] as Station;
                // A row can hold a Station, a Group, or something else whose ToString is used.
                string name = s != null ? s.Name : (list.Items[i] is Group ? ((Group)list.Items[i]).Name : list.Items[i].ToString());
                if (name.StartsWith(typed, StringComparison.CurrentCultureIgnoreCase))
                {
                    list.SelectedIndex = i;
                    return;
                }
            }
            // Only a one-letter miss is reported; a longer word that stops matching leaves the
            // selection where it was.
            if (typed.Length == 1) SayStatus("No station starts with " + typed);
        }

        /// <summary>
        /// Enter or double-click. Stations play in any list, and groups open only in the Countries
        /// list.
        /// </summary>
        private void Activate(ListBox l)
        {
            var item = l.SelectedItem;
            if (item is Station)
            {
                StartStation((Station)item);
            }
            else if (item is Group && l == countryList)
            {
                OpenGroup((Group)item);
            }
        }

        /// <summary>
        /// Leaves one level of the Countries tab. The group being left is reselected in its parent,
        /// so the user returns to where they came from. At the root there is nothing to pop and the
        /// key does nothing.
        /// </summary>
        private void GoBack(ListBox l)
        {
            if (l != countryList || countryPath.Count == 0) return;
            var left = countryPath[countryPath.Count - 1];
            countryPath.RemoveAt(countryPath.Count - 1);
            if (countryPath.Count == 0)
            {
                countryList.AccessibleName = "Countries";
                FillGroups(countryList, RootItems());
                SelectGroup(countryList, left);
                SayStatus("Countries");
            }
            else
            {
                var parent = countryPath[countryPath.Count - 1];
                // Without a ready catalog, ShowLevel gets null and shows an empty level.
                ShowLevel(parent, Catalog.Ready ? LevelItems(parent) : null);
                SelectGroup(countryList, left);
                SayStatus(LevelTitle(parent));
            }
        }

        /// <summary>
        /// Selects the row whose group SameAs the given one. The current selection stays if none
        /// matches.
        /// </summary>
        private static void SelectGroup(ListBox l, Group g)
        {
            for (int i = 0; i < l.Items.Count; i++)
            {
                var x = l.Items[i] as Group;
                if (x != null && x.SameAs(g)) { l.SelectedIndex = i; return; }
            }
        }

        // Removes the selected station from favorites or from the history.
        private void DeleteItem(ListBox l)
        {
            // Only station rows can be deleted. Groups and empty lists give null here.
            var item = l.SelectedItem as Station;
            if (item == null) return;
            if (l == favList)
            {
                // The old index is kept and clamped. Deleting the last of 3 rows (index 2) selects
                // index 1, the new last row.
                int keep = l.SelectedIndex;
                favorites.RemoveAll(x => x.SameAs(item));
                SaveFavorites();
                FillStations(favList, favorites, true);
                if (favList.Items.Count > 0) favList.SelectedIndex = Math.Min(keep, favList.Items.Count - 1);
                SayStatus("Removed " + item.Name + " from favorites");
            }
            else if (l == historyList)
            {
                int keep = l.SelectedIndex;
                history.RemoveAll(x => x.SameAs(item));
                // History goes straight to Storage, while favorites go through SaveFavorites,
                // which also schedules a sync.
                Storage.SaveStations(Storage.HistoryFile, history, "Radio Go history, newest first");
                FillStations(historyList, history, true);
                if (historyList.Items.Count > 0) historyList.SelectedIndex = Math.Min(keep, historyList.Items.Count - 1);
                SayStatus("Removed from history");
            }
        }

        /// <summary>
        /// Swaps the selected favorite with its neighbor in the direction dir, -1 up and +1 down,
        /// then saves. At either end it does nothing. For example, row 2 moved up becomes row 1 and
        /// is announced as number 2; row 0 moved up gives j = -1 and returns.
        /// </summary>
        private void MoveFavorite(int dir)
        {
            int i = favList.SelectedIndex;
            int j = i + dir;
            if (i < 0 || j < 0 || j >= favorites.Count) return;
            var s = favorites[i];
            favorites.RemoveAt(i);
            favorites.Insert(j, s);
            SaveFavorites();
            FillStations(favList, favorites, true);
            favList.SelectedIndex = j;
            SayStatus("Moved to number " + (j + 1));
        }

        // --- Loading lists --------------------------------------------------------------

        private void RefreshCatalog()
        {
            bool hadList = Catalog.Ready;
            bool hadPlaces = Catalog.HasPlaces;
            catalogTask = Task.Run(() =>
            {
                bool ok;
                try { ok = Catalog.Download(); }
                catch (Exception) { ok = false; }
                // Rebuild the countries only if the list or its places are new
                if (!ok || (hadList && (hadPlaces || !Catalog.HasPlaces))) return;
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // A running load will finish the list itself. A user inside a country
                        // (countryPath not empty) is not pulled back to the root. If the Countries
                        // tab is not in front, countriesLoaded is cleared so the next visit
                        // reloads.
                        if (loading) return;
                        if (countriesLoaded && countryPath.Count == 0)
                        {
                            countriesLoaded = false;
                            if (tabs.SelectedIndex == TabCountries) LoadCountries(false);
                        }
                    }));
                }
                catch (Exception) { }
            });
        }

        // Runs work away from the window so the menu stays useful while waiting.
        private void RunLoad<T>(string what, Func<T> work, Action<T> done, bool quiet = false)
        {
            if (loading)
            {
                if (!quiet) SayStatus("Please wait, still loading.");
                return;
            }
            loading = true;
            if (quiet) statusLabel.Text = "Loading " + what + "..."; else SayStatus("Loading " + what + "...");
            var waitFor = catalogTask;
            Task.Run(() =>
            {
                try
                {
                    if (!Catalog.Ready && waitFor != null) waitFor.Wait(60000);
                    T result = work();
                    BeginInvoke(new Action(() =>
                    {
                        loading = false;
                        done(result);
                    }));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(() =>
                    {
                        loading = false;
                        SayStatus("Could not load " + what + ". " + ex.Message + " Check your internet and try again.");
                    }));
                }
            });
        }

        // Says "showing the saved list" after a load that had to use the offline copy.
        private string FromCacheNote()
        {
            // Depends on StationApi.LastFromCache having been set by the load that just ran, so it
            // has to be called in that load's done callback.
            return StationApi.LastFromCache ? " No internet, showing the saved list." : "";
        }

        /// <summary>
        /// Fetches the countries and resets the Countries tab to its root, dropping any open level.
        /// The result is spoken only when the request was not quiet and the country list has focus.
        /// </summary>
        private void LoadCountries(bool quiet = false)
        {
            RunLoad("countries", () => StationApi.Countries(), list =>
            {
                countryGroups = list;
                countriesLoaded = true;
                countryPath.Clear();
                countryList.AccessibleName = "Countries";
                FillGroups(countryList, RootItems());
                Done(list.Count + " countries." + FromCacheNote(), quiet || !countryList.Focused);
            }, quiet);
        }

        /// <summary>
        /// Writes the text to the status line. It is also spoken only when quiet is false.
        /// </summary>
        private void Done(string text, bool quiet)
        {
            if (quiet) statusLabel.Text = text; else SayStatus(text);
        }

        /// <summary>
        /// The root of the Countries tab. "Near me" comes first, and only when the catalog is ready
        /// and has places, because OpenNearMe depends on Catalog.Near.
        /// </summary>
        private List<Group> RootItems()
        {
            var items = new List<Group>();
            if (Catalog.Ready && Catalog.HasPlaces) items.Add(new Group { Kind = GroupKind.NearMe, Name = "Near me" });
            items.AddRange(countryGroups);
            return items;
        }

        // What is inside a country, a province or state, or a city. A list of groups
        // or, at the bottom of the chain, the stations themselves.
        private IList LevelItems(Group g)
        {
            switch (g.Kind)
            {
                case GroupKind.NearMe:
                    return nearList;
                case GroupKind.Country:
                    var kids = Catalog.CountryMenu(g);
                    return kids.Count > 0 ? kids : Catalog.Stations(g);
                case GroupKind.Province:
                    return Catalog.ProvinceMenu(g);
                default:
                    return Catalog.Stations(g);
            }
        }

        /// <summary>
        /// The name used in announcements and in the list's AccessibleName for each level kind.
        /// </summary>
        private static string LevelTitle(Group g)
        {
            switch (g.Kind)
            {
                case GroupKind.NearMe: return "Cities near you";
                case GroupKind.Country: return g.Name;
                case GroupKind.Province: return g.Province;
                case GroupKind.City: return "Stations in " + g.City;
                case GroupKind.NearCity: return "Stations in " + g.City;
                default: return g.Name;
            }
        }

        /// <summary>
        /// Shows one level in the country list. A List of Station fills the list as stations
        /// without their country. Anything else is treated as a List of Group, and null shows an
        /// empty level.
        /// </summary>
        private void ShowLevel(Group g, IList items)
        {
            var stations = items as List<Station>;
            if (stations != null)
            {
                countryList.AccessibleName = LevelTitle(g) + ". Backspace goes back.";
                FillStations(countryList, stations, false);
            }
            else
            {
                countryList.AccessibleName = LevelTitle(g) + ". Backspace goes back.";
                FillGroups(countryList, (List<Group>)items ?? new List<Group>());
            }
        }

        // Opens whatever a Countries item leads to. Without a catalog that knows
        // places, a country's stations are asked from the API.
        private void OpenGroup(Group g)
        {
            if (g.Kind == GroupKind.NearMe) { OpenNearMe(g); return; }
            if (g.Kind == GroupKind.Country && (!Catalog.Ready || !Catalog.HasPlaces)) { OpenCountry(g); return; }

            IList items = LevelItems(g);
            if (items.Count == 0) { SayStatus("No working stations found in " + g.Name); return; }
            countryPath.Add(g);
            ShowLevel(g, items);
            countryList.Focus();
            if (items is List<Station>)
            {
                SayStatus(LevelTitle(g) + ", " + items.Count + (items.Count == 1 ? " station." : " stations."));
            }
            else if (g.Kind == GroupKind.Country)
            {
                SayStatus(g.Name + ", " + g.Count + " stations. Choose all stations, a province or state, or a city.");
            }
            else
            {
                SayStatus(g.Province + ", " + g.Count + " stations. Choose all stations or a city.");
            }
        }

        /// <summary>
        /// Asks the API for a country's stations when the catalog cannot list them. The group is
        /// pushed on countryPath only after stations arrive, so Backspace goes back to the
        /// countries.
        /// </summary>
        private void OpenCountry(Group g)
        {
            RunLoad("stations in " + g.Name, () => StationApi.ByCountry(g.Code), list =>
            {
                if (list.Count == 0) { SayStatus("No working stations found in " + g.Name); return; }
                countryPath.Add(g);
                countryList.AccessibleName = "Stations in " + g.Name + ". Backspace goes back to the countries.";
                FillStations(countryList, list, false);
                countryList.Focus();
                SayStatus(g.Name + ", " + list.Count + " stations." + FromCacheNote());
            }, false);
        }

        /// <summary>
        /// The cities near the user from the last OpenNearMe, returned by LevelItems for the NearMe
        /// group.
        /// </summary>
        private List<Group> nearList = new List<Group>();

        /// <summary>
        /// Finds the user's position from the saved weather place on a background task, then lists
        /// the nearby cities from the catalog. A null result means no position was found. An empty
        /// list means no cities, and in that case nothing is pushed on countryPath.
        /// </summary>
        private void OpenNearMe(Group g)
        {
            var place = cfg.WeatherPlace;
            RunLoad("cities near you", () =>
            {
                var here = Locator.Find(place);
                return here == null ? null :
                    Tuple.Create(here, Catalog.Near(here.Lat, here.Lon, 60));
            }, r =>
            {
                if (r == null) { SayStatus("Radio Go cannot tell where you are. Turn on Location in Windows Settings, or choose your place in the File menu, Weather place."); return; }
                if (r.Item2.Count == 0) { SayStatus("No cities with stations were found near " + r.Item1.From + "."); return; }
                nearList = r.Item2;
                countryPath.Add(g);
                ShowLevel(g, nearList);
                countryList.Focus();
                SayStatus("Cities near " + r.Item1.From + ", nearest first.");
            }, false);
        }

        /// <summary>
        /// Needs at least 2 characters after trimming. The results replace the search list even
        /// when there are none; focus moves into the list only when something was found.
        /// </summary>
        private void DoSearch()
        {
            string q = searchBox.Text.Trim();
            if (q.Length < 2) { SayStatus("Type at least 2 letters."); return; }
            RunLoad("search results", () => StationApi.Search(q), list =>
            {
                FillStations(searchList, list, true);
                if (list.Count == 0) SayStatus("No stations found for " + q);
                else
                {
                    searchList.AccessibleName = "Search results for " + q;
                    searchList.Focus();
                    SayStatus(list.Count + (list.Count == 1 ? " station found." : " stations found.") + FromCacheNote());
                }
            }, false);
        }

        // --- Playing -------------------------------------------------------------------

        private void StartStation(Station s)
        {
            if (casting != null)
            {
                var castCopy = s.Copy();
                castCopy.ShowCountry = true;
                CastPlay(castCopy);
                cfg.LastUrl = castCopy.Url;
                cfg.LastName = castCopy.Name;
                cfg.LastCountry = castCopy.Country;
                AddHistory(castCopy);
                return;
            }
            // Nothing is recorded when sound failed to start, so the history holds only stations
            // that were sent to a player.
            if (!player.Ready)
            {
                SayStatus("Sound is not working. See the message shown at start.");
                return;
            }
            var copy = s.Copy();
            copy.ShowCountry = true;
            player.Play(copy);
            cfg.LastUrl = copy.Url;
            cfg.LastName = copy.Name;
            cfg.LastCountry = copy.Country;
            AddHistory(copy);
        }

        // Space, from any tab. If nothing is playing, plays the chosen station.
        private void PlayOrStop()
        {
            if (casting != null)
            {
                if (castPlaying) CastStop();
                else
                {
                    var chosen = CurrentList().SelectedItem as Station;
                    if (chosen != null) StartStation(chosen);
                    else if (castStation != null) StartStation(castStation);
                    else SayStatus("Choose a station and press Enter.");
                }
                return;
            }
            if (player.Playing || player.Connecting)
            {
                player.Stop(true);
                return;
            }
            var s = CurrentList().SelectedItem as Station;
            if (s != null) StartStation(s);
            else if (player.Current != null) StartStation(player.Current);
            else SayStatus("Choose a station and press Enter.");
        }

        /// <summary>
        /// Moves the station to the top. An older entry for the same station is removed first, so
        /// there are no duplicates, and the list is cut to 50 entries. The selection is restored
        /// only when the History tab is in front; otherwise FillStations leaves row 0 selected.
        /// </summary>
        private void AddHistory(Station s)
        {
            history.RemoveAll(x => x.SameAs(s));
            history.Insert(0, s.Copy());
            if (history.Count > 50) history.RemoveRange(50, history.Count - 50);
            Storage.SaveStations(Storage.HistoryFile, history, "Radio Go history, newest first");
            var sel = historyList.SelectedIndex;
            FillStations(historyList, history, true);
            if (tabs.SelectedIndex == TabHistory && sel >= 0 && sel < historyList.Items.Count)
            {
                historyList.SelectedIndex = sel;
            }
        }

        /// <summary>
        /// Local volume is kept in 0 to 100, or 0 to 150 when boost is allowed. Any change also
        /// unmutes. For example, at 98 with +5 and no boost, 103 clamps to 100 and "the highest" is
        /// said; at 3 with -5 the result is 0. While casting, the device volume is used instead.
        /// </summary>
        private void ChangeVolume(int step)
        {
            if (casting != null)
            {
                CastVolume(step);
                return;
            }
            int max = cfg.AllowBoost ? 150 : 100;
            int v = Math.Max(0, Math.Min(max, cfg.Volume + step));
            bool wasMuted = cfg.Muted;
            cfg.Muted = false;
            cfg.Volume = v;
            player.ApplyVolume();
            RefreshState();
            if (v == max && step > 0)
            {
                SayStatus("Volume " + v + " percent, the highest");
            }
            else if (v == 0)
            {
                SayStatus("Volume 0 percent");
            }
            else
            {
                SayStatus((wasMuted ? "Sound on, volume " : "Volume ") + v + " percent");
            }
        }

        /// <summary>
        /// Muting only touches the local player. A cast device is not muted.
        /// </summary>
        private void ToggleMute()
        {
            if (casting != null)
            {
                SayStatus("To make " + casting.Name + " quiet, use volume down or stop it.");
                return;
            }
            cfg.Muted = !cfg.Muted;
            player.ApplyVolume();
            RefreshState();
            SayStatus(cfg.Muted ? "Muted" : "Sound on, volume " + cfg.Volume + " percent");
        }

        private void SayStation()
        {
            if (casting != null)
            {
                SayStatus(castStation != null && castPlaying
                    ? castStation.Name + ", on " + casting.Name
                    : "Nothing is playing on " + casting.Name);
                return;
            }
            if (player.Current != null && (player.Playing || player.Connecting))
            {
                SayStatus(player.Current.Name);
            }
            else
            {
                SayStatus("Nothing is playing");
            }
        }

        /// <summary>
        /// Stopping is checked first, so a recording still running can be stopped during a cast. A
        /// new recording needs local playback. StartRecording gives back the text to speak, whether
        /// it worked or not.
        /// </summary>
        private void ToggleRecord()
        {
            if (player.Recording)
            {
                player.StopRecording(true);
                return;
            }
            if (casting != null)
            {
                SayStatus("Recording works when the radio plays on this computer. Stop casting first.");
                return;
            }
            string msg;
            player.StartRecording(out msg);
            SayStatus(msg);
        }

        /// <summary>
        /// Works on the selected station, or the playing one if nothing is selected. A station
        /// already in favorites, matched by SameAs, is removed, otherwise a copy is added at the
        /// end. The old selection index is put back after the refill when it is still in range.
        /// </summary>
        private void ToggleFavorite()
        {
            var s = CurrentList().SelectedItem as Station;
            if (s == null && (player.Playing || player.Connecting)) s = player.Current;
            if (s == null)
            {
                SayStatus("Choose a station first.");
                return;
            }
            if (favorites.Any(x => x.SameAs(s)))
            {
                favorites.RemoveAll(x => x.SameAs(s));
                SayStatus("Removed " + s.Name + " from favorites");
            }
            else
            {
                var copy = s.Copy();
                copy.ShowCountry = true;
                favorites.Add(copy);
                SayStatus("Added " + s.Name + " to favorites");
            }
            SaveFavorites();
            int sel = favList.SelectedIndex;
            FillStations(favList, favorites, true);
            if (sel >= 0 && sel < favList.Items.Count) favList.SelectedIndex = sel;
        }

        /// <summary>
        /// Every change to favorites goes through here: it writes the file and schedules a sync a
        /// few seconds later. A failed write is only reported.
        /// </summary>
        private void SaveFavorites()
        {
            if (!Storage.SaveStations(Storage.FavoritesFile, favorites, "Radio Go favorites"))
            {
                SayStatus("Could not save favorites.");
            }
            SyncSoon();
        }

        /// <summary>
        /// The new station is added only when no favorite matches it, then selected and played. An
        /// existing match is selected instead.
        /// </summary>
        private void AddByLink()
        {
            using (var d = new AddStationDialog())
            {
                if (d.ShowDialog(this) != DialogResult.OK || d.Result == null) return;
                if (!favorites.Any(x => x.SameAs(d.Result)))
                {
                    favorites.Add(d.Result);
                    SaveFavorites();
                }
                FillStations(favList, favorites, true);
                GoTab(TabFavorites);
                // FindIndex finds either the new entry or the earlier match.
                favList.SelectedIndex = favorites.FindIndex(x => x.SameAs(d.Result));
                StartStation(d.Result);
            }
        }

        private void ShowSettings()
        {
            // The dialog works on cfg and the player directly. Only OK saves and repaints.
            using (var d = new SettingsDialog(cfg, player))
            {
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    cfg.Save();
                    RefreshState();
                    SayStatus("Settings saved");
                }
            }
        }

        private void ShowSleep()
        {
            // The dialog shows how much time is left. A negative Minutes from the dialog changes
            // nothing, 0 turns the timer off, and a positive value sets a new end time from now.
            using (var d = new SleepDialog(sleepEnd.HasValue
                ? "The radio stops in " + Minutes(sleepEnd.Value - DateTime.Now) + "."
                : "The sleep timer is off."))
            {
                if (d.ShowDialog(this) != DialogResult.OK || d.Minutes < 0) return;
                if (d.Minutes == 0)
                {
                    sleepEnd = null;
                    SayStatus("Sleep timer off");
                }
                else
                {
                    sleepEnd = DateTime.Now.AddMinutes(d.Minutes);
                    SayStatus("The radio will stop in " + Minutes(TimeSpan.FromMinutes(d.Minutes)));
                }
                RefreshState();
            }
        }

        // The wording for a length of time.
        private static string Minutes(TimeSpan t)
        {
            // Rounds up and never goes below 1. So 90 seconds (1.5) says "2 minutes" and 10
            // seconds says "1 minute", which keeps a timer about to fire from being read as 0.
            int m = Math.Max(1, (int)Math.Ceiling(t.TotalMinutes));
            return m == 1 ? "1 minute" : m + " minutes";
        }

        private void ShowAlarm()
        {
            using (var d = new AlarmDialog(cfg, favorites, player.Current))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                cfg.Save();
                if (cfg.AlarmOn)
                {
                    // The DateTime here is built only to format the stored hour and minute as h:mm
                    // tt; its date is never read.
                    SayStatus("Alarm set for " + new DateTime(2000, 1, 1, cfg.AlarmHour, cfg.AlarmMinute, 0).ToString("h:mm tt") + ", " + cfg.AlarmName);
                }
                else
                {
                    SayStatus("Alarm off");
                }
                RefreshState();
            }
        }

        private void About()
        {
            using (var d = new AboutDialog())
            {
                d.ShowDialog(this);
            }
        }

        private void OpenText(string name)
        {
            // The help files are looked for next to the program, in Storage.AppDir.
            string path = Path.Combine(Storage.AppDir, name);
            if (!File.Exists(path))
            {
                SayStatus(name + " is missing from the Radio Go folder.");
                return;
            }
            try
            {
                // Notepad is always there, so the file opens the same way on every
                // computer and for every language.
                Process.Start(new ProcessStartInfo("notepad.exe", "\"" + path + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SayStatus("Could not open " + name + ": " + ex.Message);
            }
        }

        private void OpenFolder(string dir)
        {
            try
            {
                // Made first, so Explorer has a folder to open even before anything was recorded.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SayStatus("Could not open the folder: " + ex.Message);
            }
        }

        // --- Updates --------------------------------------------------------------------

        private void CheckUpdates(bool manual)
        {
            if (manual) SayStatus("Checking for updates...");
            Task.Run(() =>
            {
                try
                {
                    var info = Updater.Check();
                    BeginInvoke(new Action(() => UpdateFound(info, manual)));
                }
                catch (Exception)
                {
                    if (manual) BeginInvoke(new Action(() => SayStatus("Could not check for updates. Please try again later.")));
                }
            });
        }

        /// <summary>
        /// A null info means no newer version. After the user agrees, the download and install run
        /// in the background, and the window closes once they return. A failure shows an error box
        /// and leaves the program open.
        /// </summary>
        private void UpdateFound(Updater.Info info, bool manual)
        {
            if (info == null)
            {
                if (manual) SayStatus("Radio Go is up to date, version " + Updater.CurrentText);
                return;
            }
            string text = "Radio Go " + info.Version + " is available. You have " + Updater.CurrentText + "." +
                (info.Notes.Length > 0 ? "\r\n\r\nWhat is new:\r\n" + info.Notes : "") +
                "\r\n\r\nUpdate now? Radio Go will close and open again. Your favorites and settings are kept.";
            if (MessageBox.Show(this, text, "Update available", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            SayStatus("Downloading the update...");
            Task.Run(() =>
            {
                try
                {
                    Updater.DownloadAndInstall(info);
                    BeginInvoke(new Action(Close));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(() => MessageBox.Show(this, "The update failed: " + ex.Message, "Radio Go", MessageBoxButtons.OK, MessageBoxIcon.Error)));
                }
            });
        }

        // --- Clock and announcements ---------------------------------------------------

        private void Tick()
        {
            CheckOpenLink();
            if (sleepEnd.HasValue && DateTime.Now >= sleepEnd.Value)
            {
                // Cleared first, so the timer cannot fire again on the next tick while the fade is
                // still running.
                sleepEnd = null;
                SayStatus("Sleep timer: stopping the radio.");
                if (casting != null)
                {
                    if (castPlaying) CastStop();
                    RefreshState();
                    return;
                }
                else
                {
                    // The fade runs for 5000 by the player's own units. Afterwards ApplyVolume
                    // sets the saved volume again, so the next station does not start silent.
                    player.FadeOutAndStop(5000, () =>
                    {
                        // Restore the volume for next time, without turning the sound on
                        player.ApplyVolume();
                        RefreshState();
                    });
                }
                RefreshState();
            }
            if (cfg.AlarmOn && cfg.AlarmUrl.Length > 0)
            {
                var now = DateTime.Now;
                string day = now.ToString("yyyy-MM-dd");
                // The minute matches on about 60 ticks in a row. AlarmLastDay, set to today, makes
                // the alarm fire once per day. A one-time alarm also turns itself off, and cfg is
                // saved before playing.
                if (now.Hour == cfg.AlarmHour && now.Minute == cfg.AlarmMinute && cfg.AlarmLastDay != day)
                {
                    cfg.AlarmLastDay = day;
                    if (!cfg.AlarmDaily) cfg.AlarmOn = false;
                    cfg.Save();
                    SayStatus("Alarm. Good morning!");
                    player.PlayRising(new Station { Name = cfg.AlarmName, Url = cfg.AlarmUrl });
                    RefreshState();
                }
            }
        }

        /// <summary>
        /// The single way messages reach the user: shown in the status line and spoken, with true
        /// passed to Speech.Say.
        /// </summary>
        private void SayStatus(string text)
        {
            statusLabel.Text = text;
            Speech.Say(text, true);
        }

        /// <summary>
        /// Repaints everything that shows the player's state: window title, now-playing panel and
        /// the checked menu items. While casting, the title and panel are overwritten with the cast
        /// station and device, since the local player is stopped then.
        /// </summary>
        private void RefreshState()
        {
            string title = "Radio Go";
            if (player.Current != null && player.Connecting) title = player.Current.Name + " (connecting) - Radio Go";
            else if (player.Current != null && player.Playing) title = player.Current.Name + (player.Recording ? " (recording)" : "") + " - Radio Go";
            Text = title;

            // The panel at the top, so someone watching the screen can see what is playing
            var now = player.Current;
            nowName.Text = now != null ? now.Name : "Nothing playing";
            // The country is shown only when the station has one. The middle dots separate the
            // parts of the status line.
            string where = now != null && now.Country.Length > 0 ? now.Country + "  ·  " : "";
            nowStatus.Text = now == null ? "Choose a station and press Enter" :
                player.Connecting ? where + "Connecting..." :
                player.Playing ? where + (player.Recording ? "Playing  ·  Recording" : "Playing") + (cfg.Muted ? "  ·  Muted" : "") :
                where + "Stopped";

            if (casting != null)
            {
                Text = (castStation != null && castPlaying ? castStation.Name + " (on " + casting.Name + ") - " : "") + "Radio Go";
                nowName.Text = (castStation != null ? castStation.Name : null) ?? "Nothing playing";
                string cwhere = castStation != null && castStation.Country.Length > 0 ? castStation.Country + "  ·  " : "";
                nowStatus.Text = cwhere + (castPlaying ? "Playing on " : "Stopped, casting to ") + casting.Name;
            }
            muteItem.Checked = cfg.Muted;
            recordItem.Checked = player.Recording;
            recordItem.Text = player.Recording ? "Stop &recording" : "&Record";
        }

        // --- Sharing, reporting and requesting ------------------------------------------

        // The app is single instance, so a Radio Go link used while it is open is
        // dropped in this file in the Radio Go folder for the clock to pick up.
        public static string OpenLinkFile
        {
            // A file in the program folder, written by a second launch and read by CheckOpenLink
            // on the clock.
            get { return Path.Combine(Storage.AppDir, "open-link.txt"); }
        }

        /// <summary>
        /// Only stores the link. StartOnline opens it once the window and player are ready.
        /// </summary>
        public void OpenWithLink(string link)
        {
            pendingLink = link;
        }

        /// <summary>
        /// Called once, at the end of OnLoad. It creates syncSoon, so SyncSoon does nothing before
        /// this runs. Each time the window is activated, it syncs when at least 2 minutes have
        /// passed since the last sync, and shows news that had to wait, 1500 ms later.
        /// </summary>
        private void StartOnline()
        {
            Online.RegisterLinks();
            syncSoon = new Timer { Interval = 3000 };
            syncSoon.Tick += (o, e) => { syncSoon.Stop(); SyncNow(false); };
            Activated += (o, e) =>
            {
                if (Linked && (DateTime.Now - lastSync).TotalMinutes >= 2) SyncNow(false);
                if (newsWaiting)
                {
                    newsWaiting = false;
                    // Task.Delay continuations run on a pool thread. ShowNews does its request
                    // there and moves the result to the window itself.
                    Task.Delay(1500).ContinueWith(_ => ShowNews(false));
                }
            };
            if (pendingLink != null)
            {
                var l = pendingLink;
                pendingLink = null;
                OpenShared(l);
            }
            if (Linked) SyncNow(false);
            // A few seconds, so the window is on the screen before the news is announced
            Task.Delay(4000).ContinueWith(_ => ShowNews(false));
        }

        /// <summary>
        /// Copies a shareable text for the chosen station. Clipboard access can fail while another
        /// program holds it, so that case is reported.
        /// </summary>
        private void ShareStation()
        {
            var s = ChosenStation();
            if (s == null) { SayStatus("Choose a station first."); return; }
            try
            {
                Clipboard.SetText(Online.ShareText(s));
                SayStatus("The link to " + s.Name + " is copied. Paste it in Messenger, an email, or anywhere.");
            }
            catch (Exception)
            {
                SayStatus("Could not copy the link. Please try again.");
            }
        }

        // The station to share, report, or ask about: the chosen one, else the
        // one that is playing.
        private Station ChosenStation()
        {
            // A focused list's selection wins. Otherwise the playing station (or the cast one) is
            // used, and failing that, the selection in the list in front even without focus.
            if (CurrentList().Focused)
            {
                var chosen = CurrentList().SelectedItem as Station;
                if (chosen != null) return chosen;
            }
            Station now = casting != null ? castStation : player.Current;
            return now ?? CurrentList().SelectedItem as Station;
        }

        /// <summary>
        /// Turns a shared link into a station and plays it at once, bringing the window forward. It
        /// is not added to favorites.
        /// </summary>
        private void OpenShared(string link)
        {
            var s = Online.FromLink(link);
            if (s == null) { SayStatus("This Radio Go link is not complete."); return; }
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            StartStation(s);
            SayStatus("Playing " + s.Name + (s.Country.Length > 0 ? ", " + s.Country : "") + ", shared with you. To keep it, add it to your favorites.");
        }

        // A Radio Go link clicked while Radio Go was already open is waiting in a
        // file in the Radio Go folder.
        private void CheckOpenLink()
        {
            try
            {
                if (!File.Exists(OpenLinkFile)) return;
                string link = File.ReadAllText(OpenLinkFile).Trim();
                // Deleted right after reading, so the same link is not opened on the next tick.
                // Errors are swallowed; a file that could not be read stays and is tried again a
                // second later.
                File.Delete(OpenLinkFile);
                if (link.Length > 0) OpenShared(link);
            }
            catch (Exception) { }
        }

        private void ReportStation()
        {
            var s = ChosenStation();
            if (s == null) { SayStatus("Choose the station first, then report it."); return; }
            // A report defaults to "broken" only when this station is the one loaded, it is not
            // playing, and the player kept an error message.
            bool broken = player.Current != null && player.Current.SameAs(s) && !player.Playing && player.LastError.Length > 0;
            using (var d = new ReportDialog(s, broken))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The player's last error goes along only when it belongs to this station.
                var body = new Dictionary<string, object>
                {
                    { "name", s.Name }, { "url", s.Url }, { "country", s.Country },
                    { "problem", d.Problem }, { "note", d.Note },
                    { "error", player.Current != null && player.Current.SameAs(s) ? player.LastError : "" },
                    { "app", Online.AppName }
                };
                Send("/report", body, "Thank you! Your report about " + s.Name + " was sent to PriraRa.");
            }
        }

        private void RequestStation()
        {
            using (var d = new RequestDialog())
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var body = new Dictionary<string, object>
                {
                    { "name", d.StationName }, { "link", d.Link }, { "country", d.Country },
                    { "note", d.Note }, { "app", Online.AppName }
                };
                Send("/request", body, "Thank you! Your request for " + d.StationName + " was sent to PriraRa.");
            }
        }

        /// <summary>
        /// Posts in the background and speaks the server's answer. IsDisposed is checked before
        /// BeginInvoke, so nothing is sent to a closed window.
        /// </summary>
        private void Send(string path, Dictionary<string, object> body, string thanks)
        {
            SayStatus("Sending...");
            Task.Run(() => Online.Post(path, body)).ContinueWith(t =>
            {
                if (IsDisposed) return;
                var answer = t.Result;
                BeginInvoke(new Action(() => SayStatus(answer.Ok ? thanks : "Not sent. " + answer.Message)));
            });
        }

        /// <summary>
        /// Runs off the window thread: the request happens here, and the decision and the dialog
        /// happen on the window through BeginInvoke. asked is true from the menu. Then errors and
        /// "no news" are spoken, and the news is shown even if seen before.
        /// </summary>
        private void ShowNews(bool asked)
        {
            var answer = Online.Get("/announcement");
            if (IsDisposed) return;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    string id = answer.Text("id");
                    string text = answer.Text("text").Trim();
                    if (!answer.Ok) { if (asked) SayStatus(answer.Message); return; }
                    if (text.Length == 0) { if (asked) SayStatus("There is no news from PriraRa right now."); return; }
                    // A news window opened by itself shows only once, and never
                    // while another window is open or while Radio Go is away.
                    if (!asked && (id == cfg.NewsSeen || OwnedForms.Length > 0 || !ContainsFocus))
                    {
                        // A seen id is not queued again. An unseen one waits for the next
                        // activation of the window.
                        if (id != cfg.NewsSeen) newsWaiting = true;
                        return;
                    }
                    // Stored before the dialog opens, so the same news is not shown again by
                    // itself.
                    cfg.NewsSeen = id;
                    cfg.Save();
                    newsWaiting = false;
                    using (var d = new NewsDialog(text)) d.ShowDialog(this);
                }));
            }
            catch (Exception) { }
        }

        private void Donate()
        {
            // Opens the donation page in the browser.
            try
            {
                Process.Start(new ProcessStartInfo("https://prirara.example/donate") { UseShellExecute = true });
                SayStatus("Opening the Support PriraRa page in your browser.");
            }
            catch (Exception ex)
            {
                SayStatus("Could not open the browser: " + ex.Message);
            }
        }

        private void ChooseOutput()
        {
            using (var d = new OutputDeviceDialog(cfg.Device))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The player switches device and cfg is saved. An empty device name means the
                // Windows default.
                player.SetDevice(d.Device);
                cfg.Save();
                SayStatus("The radio now plays on " + (d.Device.Length > 0 ? d.Device : "the Windows default device") + ".");
            }
        }

        // --- Favorites sync --------------------------------------------------------------

        private bool Linked { get { return cfg.SyncName.Length > 0 && cfg.SyncPin.Length == 6 && !cfg.SyncStopped; } }

        // The most recent sync over the internet
        private DateTime lastSync = DateTime.MinValue;

        // Syncs a few seconds after a change, so a burst of changes becomes one sync.
        private Timer syncSoon;

        /// <summary>
        /// Restarting the 3-second timer on each change means several changes close together lead
        /// to a single SyncNow.
        /// </summary>
        private void SyncSoon()
        {
            if (!Linked || syncSoon == null) return;
            syncSoon.Stop();
            syncSoon.Start();
        }

        /// <summary>
        /// Runs on a background task and only uses the values passed in. create uploads the local
        /// list as a new account. Otherwise the server copy is fetched and merged three-way with
        /// the local list and the saved base keys. The merge is uploaded only when it differs from
        /// the server copy. The version from the fetch goes with the upload, and the server answers
        /// 409 when someone else saved first.
        /// </summary>
        private static SyncOutcome RunSync(string name, string pin, List<Station> local, HashSet<string> baseKeys, bool create)
        {
            var body = new Dictionary<string, object> { { "name", name }, { "pin", pin } };
            if (create)
            {
                var made = Online.Post("/sync/create", new Dictionary<string, object>(body) { { "favorites", SyncMerge.ToLines(local) } });
                if (!made.Ok) return new SyncOutcome { Problem = made.Message };
                return new SyncOutcome { Favorites = SyncMerge.FromLines(made.Lines("favorites")) };
            }
            var got = Online.Post("/sync/get", body);
            // Three tries at most, if another device changes the list at the same moment
            for (int n = 0; n < 3; n++)
            {
                // On the first pass this is the fetch, 401 or 404 counting as a wrong name or PIN.
                // On later passes it is the 409 answer from the put.
                if (!got.Ok) return new SyncOutcome { Problem = got.Message, WrongPin = got.Status == 401 || got.Status == 404 };
                var theirs = SyncMerge.FromLines(got.Lines("favorites"));
                var merged = SyncMerge.Merge(local, baseKeys, theirs);
                if (SyncMerge.Same(merged, theirs)) return new SyncOutcome { Favorites = theirs };
                int version = got.Int("version");
                var put = Online.Post("/sync/put", new Dictionary<string, object>(body)
                {
                    { "version", version }, { "favorites", SyncMerge.ToLines(merged) }
                });
                if (put.Ok) return new SyncOutcome { Favorites = SyncMerge.FromLines(put.Lines("favorites")) };
                if (put.Status != 409) return new SyncOutcome { Problem = put.Message, WrongPin = put.Status == 401 };
                // The 409 answer, with the server's latest list and version, is used as the next
                // fetch. Its Status is set to 200 before the next pass.
                got = put;
                // Try once more with the version the server just said
                got.Status = 200;
            }
            return new SyncOutcome { Problem = "The favorites keep changing on another device. Please try again." };
        }

        // Merges your favorites with the copy online, away from the window.
        private void SyncNow(bool asked)
        {
            if (!Linked) return;
            if (syncBusy) { syncAgain = true; return; }
            syncBusy = true;
            lastSync = DateTime.Now;
            string name = cfg.SyncName, pin = cfg.SyncPin;
            var local = favorites.Select(s => s.Copy()).ToList();
            var baseKeys = SyncMerge.LoadBase();
            Task.Run(() => RunSync(name, pin, local, baseKeys, false)).ContinueWith(t =>
            {
                if (IsDisposed) return;
                try { BeginInvoke(new Action(() => SyncDone(t.Result, asked, local))); }
                catch (Exception) { }
            });
        }

        private bool syncBusy;
        private bool syncAgain;

        /// <summary>
        /// Runs on the window thread. A wrong PIN turns sync off until the user enters it again.
        /// Other errors are spoken only when asked. sent is the exact list that was uploaded;
        /// comparing it with favorites shows whether the user changed anything while the sync ran.
        /// </summary>
        private void SyncDone(SyncOutcome r, bool asked, List<Station> sent)
        {
            syncBusy = false;
            if (r.Problem != null)
            {
                if (r.WrongPin)
                {
                    cfg.SyncStopped = true;
                    cfg.Save();
                    SayStatus("Favorites sync stopped: " + r.Problem + " Open File, Sync favorites, to type the sync name and PIN again.");
                }
                else if (asked)
                {
                    SayStatus("Could not sync. " + r.Problem);
                }
                return;
            }
            // Apply the list that came back only if your favorites did not change
            // while the sync was running. If they did, leave them alone and sync
            // again, so nothing you added is lost.
            bool changed = !SyncMerge.Same(sent, favorites);
            if (!changed) ApplySynced(r.Favorites);
            else SyncMerge.SaveBase(r.Favorites);
            if (asked) SayStatus("Favorites synced. You have " + favorites.Count + (favorites.Count == 1 ? " favorite." : " favorites."));
            if (changed || syncAgain)
            {
                syncAgain = false;
                SyncNow(false);
            }
        }

        /// <summary>
        /// Makes the synced list the new base and, when it differs, the new favorites. They are
        /// written through Storage rather than SaveFavorites, so this write does not schedule
        /// another sync. The selected station is found again by SameAs, as its index may have
        /// moved.
        /// </summary>
        private void ApplySynced(List<Station> list)
        {
            SyncMerge.SaveBase(list);
            if (SyncMerge.Same(list, favorites)) return;
            var keep = favList.SelectedItem as Station;
            favorites = list.Select(s => { var c = s.Copy(); c.ShowCountry = true; return c; }).ToList();
            Storage.SaveStations(Storage.FavoritesFile, favorites, "Radio Go favorites");
            FillStations(favList, favorites, true);
            if (keep != null)
            {
                int n = favorites.FindIndex(x => x.SameAs(keep));
                if (n >= 0) favList.SelectedIndex = n;
            }
        }

        /// <summary>
        /// Callback for SyncDialog. It returns null on success or the message to show. ChangePin
        /// only changes the PIN on the server. SyncNow uses the stored name, PIN and base. Join
        /// passes no base, and Create uploads the local list. The name is stored trimmed and in
        /// lower case, and a successful sync clears SyncStopped.
        /// </summary>
        private async Task<string> DoSync(SyncDialog.Want w, string name, string pin, string newPin)
        {
            if (w == SyncDialog.Want.ChangePin)
            {
                string old = cfg.SyncPin;
                var changed = await Task.Run(() => Online.Post("/sync/pin",
                    new Dictionary<string, object> { { "name", name }, { "pin", old }, { "new_pin", newPin } }));
                if (!changed.Ok) return changed.Message;
                cfg.SyncPin = newPin;
                cfg.Save();
                return null;
            }
            if (w == SyncDialog.Want.SyncNow) { name = cfg.SyncName; pin = cfg.SyncPin; }
            var local = favorites.Select(s => s.Copy()).ToList();
            var baseKeys = w == SyncDialog.Want.SyncNow ? SyncMerge.LoadBase() : null;
            var r = await Task.Run(() => RunSync(name, pin, local, baseKeys, w == SyncDialog.Want.Create));
            if (r.Problem != null) return r.Problem;
            cfg.SyncName = name.Trim().ToLowerInvariant();
            cfg.SyncPin = pin;
            cfg.SyncStopped = false;
            cfg.Save();
            lastSync = DateTime.Now;
            ApplySynced(r.Favorites);
            return null;
        }

        private void ShowSync()
        {
            // The dialog calls DoSync itself. Result tells which action finished, and is used here
            // only to announce it and, for Stop, to clear the sync settings and forget the base.
            using (var d = new SyncDialog(Linked ? cfg.SyncName : "", DoSync))
            {
                d.ShowDialog(this);
                switch (d.Result)
                {
                    case SyncDialog.Want.Create:
                        SayStatus("Favorites sync is on, as " + cfg.SyncName + ". Use the same sync name and PIN in Radio Go on your other devices.");
                        break;
                    case SyncDialog.Want.Join:
                        SayStatus("Favorites sync is on, as " + cfg.SyncName + ". You have " + favorites.Count + (favorites.Count == 1 ? " favorite." : " favorites."));
                        break;
                    case SyncDialog.Want.SyncNow:
                        SayStatus("Favorites synced. You have " + favorites.Count + (favorites.Count == 1 ? " favorite." : " favorites."));
                        break;
                    case SyncDialog.Want.ChangePin:
                        SayStatus("The PIN is changed. Type the new PIN in Radio Go on your other devices too.");
                        break;
                    case SyncDialog.Want.Stop:
                        cfg.SyncName = "";
                        cfg.SyncPin = "";
                        cfg.SyncStopped = false;
                        cfg.Save();
                        SyncMerge.ForgetBase();
                        SayStatus("Favorites sync is off on this computer. Your favorites stay here.");
                        break;
                }
            }
        }

        /// <summary>
        /// What RunSync returns. Problem is null on success, and then Favorites holds the server's
        /// list. WrongPin is set only with a Problem.
        /// </summary>
        private sealed class SyncOutcome
        {
            public string Problem;
            public bool WrongPin;
            public List<Station> Favorites;
        }

        // --- Casting ------------------------------------------------------------------

        private CastDevice casting;
        /// <summary>
        /// castStation is the last station sent to the device. castPlaying is the window's own
        /// view, set on play and cleared on stop, on errors and on device messages.
        /// </summary>
        private Station castStation;
        private bool castPlaying;

        private void ShowCast()
        {
            using (var d = new CastDialog(casting))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                if (d.StopCasting) StopCasting();
                else if (d.Result != null) StartCasting(d.Result);
            }
        }

        /// <summary>
        /// Switches playback to a device. It takes the station playing locally, or the last cast
        /// station, or the player's last station. A previous device is closed in the background.
        /// Local recording and playback stop first, so sound does not come from both. The device's
        /// own volume is used when it reports one (0 or more).
        /// </summary>
        private void StartCasting(CastDevice dev)
        {
            var s = (player.Current != null && (player.Playing || player.Connecting)) ? player.Current : castStation ?? player.Current;
            if (casting != null && casting != dev)
            {
                var old = casting;
                Task.Run(() => old.Close());
            }
            if (player.Recording) player.StopRecording(true);
            if (player.Playing || player.Connecting) player.Stop(false);
            casting = dev;
            castPlaying = false;
            if (dev.Volume >= 0) castVolume = dev.Volume;
            // A message from the device marks the cast as no longer playing. It comes on another
            // thread, so it is moved to the window with BeginInvoke. One from a device no longer
            // cast to is ignored.
            dev.Message += m => { try { BeginInvoke(new Action(() => { if (casting != dev) return; castPlaying = false; SayStatus(m); RefreshState(); })); } catch (Exception) { } };
            SayStatus("Casting to " + dev.Name + "." + (s == null ? " Choose a station and press Enter." : ""));
            if (s != null) CastPlay(s);
            RefreshState();
        }

        /// <summary>
        /// casting is cleared before the device is stopped, so its late messages and failures no
        /// longer match and are ignored. Stop and Close run in the background; a failing Stop is
        /// ignored and Close still runs.
        /// </summary>
        private void StopCasting()
        {
            if (casting == null) return;
            var dev = casting;
            casting = null;
            castPlaying = false;
            Task.Run(() =>
            {
                try { dev.Stop(); } catch (Exception) { }
                dev.Close();
            });
            SayStatus("Stopped casting to " + dev.Name + ". The radio plays on this computer again.");
            RefreshState();
        }

        /// <summary>
        /// The device and station are captured first, so a later change of device does not redirect
        /// this play. Play runs in the background, and only an exception is reported, and only
        /// while the same device is still in use.
        /// </summary>
        private void CastPlay(Station s)
        {
            var dev = casting;
            castStation = s;
            // The cast is shown as playing before the device answers. A failure below sets it back
            // and says why, while this device is still the one cast to.
            castPlaying = true;
            RefreshState();
            Task.Run(() => dev.Play(s)).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    string why = t.Exception.GetBaseException().Message;
                    try
                    {
                        BeginInvoke(new Action(() => { if (casting != dev) return; castPlaying = false; SayStatus("Could not cast: " + why); RefreshState(); }));
                    }
                    catch (Exception) { }
                }
            });
        }

        /// <summary>
        /// Stops the device in the background and updates the window at once, without waiting for
        /// an answer.
        /// </summary>
        private void CastStop()
        {
            var dev = casting;
            castPlaying = false;
            Task.Run(() => { try { dev.Stop(); } catch (Exception) { } });
            SayStatus("Stopped on " + dev.Name);
            RefreshState();
        }

        /// <summary>
        /// The cast volume tracked by the window, 0 to 100, taken from the device when it reports
        /// one.
        /// </summary>
        private int castVolume = 50;

        /// <summary>
        /// Clamped to 0 to 100 before sending. For example, 98 with +5 sends 100. Boost does not
        /// apply to cast devices.
        /// </summary>
        private void CastVolume(int step)
        {
            castVolume = Math.Max(0, Math.Min(100, castVolume + step));
            var dev = casting;
            int v = castVolume;
            Task.Run(() => { try { dev.SetVolume(v); } catch (Exception) { } });
            SayStatus(dev.Name + " volume " + v + " percent");
        }

        // --- Moving through favorites ---------------------------------------------------

        // Plays the next or the previous favorite, going round at the ends.
        private void SkipFavorite(int dir)
        {
            if (favorites.Count == 0) { SayStatus("You have no favorites yet."); return; }
            var now = casting != null ? castStation : player.Current;
            int i = now == null ? -1 : favorites.FindIndex(x => x.SameAs(now));
            int next = i < 0 ? (dir > 0 ? 0 : favorites.Count - 1)
                : ((i + dir) % favorites.Count + favorites.Count) % favorites.Count;
            PlayNamed(favorites[next]);
        }

        /// <summary>
        /// Plays the station and speaks its name, with the country when known.
        /// </summary>
        private void PlayNamed(Station s)
        {
            StartStation(s);
            SayStatus("Playing " + s.Name + (s.Country.Length > 0 ? ", " + s.Country : ""));
        }

        // --- Voice commands -------------------------------------------------------------

        // The app's lists, in the form the voice commands need.
        private sealed class AppStations : Voice.IStations
        {
            private readonly MainForm f;
            public AppStations(MainForm f) { this.f = f; }
            public List<Station> Favorites { get { return f.favorites; } }
            public List<Station> History { get { return f.history; } }
            public List<Group> Countries() { return Catalog.Ready ? Catalog.Countries() : new List<Group>(); }
            public List<Group> Genres() { return Catalog.Ready ? Catalog.Genres() : new List<Group>(); }
            public List<Station> ByCountry(string code) { return Catalog.Ready ? Catalog.ByCountry(code) : new List<Station>(); }
            public List<Station> ByGenre(string tag) { return Catalog.Ready ? Catalog.ByGenre(tag) : new List<Station>(); }
            public List<Station> Search(string words) { return Catalog.Ready ? Catalog.Search(words) : new List<Station>(); }
            public List<Station> ByPlace(string words) { var g = Catalog.Ready ? Catalog.FindPlace(words) : null; return g == null ? new List<Station>() : Catalog.Stations(g); }
        }

        // Listens for one command and acts on it.
        private VoiceInput voice;

        /// <summary>
        /// The voice input is created on first use. A request while it is still listening is
        /// ignored.
        /// </summary>
        private void Listen()
        {
            if (voice == null)
            {
                voice = new VoiceInput(this);
                voice.Problem += SayStatus;
                voice.Heard += OnHeard;
            }
            if (voice.Busy) return;
            statusLabel.Text = "Listening...";
            voice.Listen(favorites, history);
        }

        // Runs on the screen. Works out the command somewhere else so the screen
        // stays usable; the answer comes back on the screen.
        private void OnHeard(List<string> heard)
        {
            if (heard.Count == 0)
            {
                SayStatus("I did not hear a command. Say for example: play Love Radio, play Christian music, play news from the Philippines, play radio in Davao, stop, volume up, what is playing.");
                return;
            }
            RunVoice(heard);
        }

        /// <summary>
        /// The recognizer can return several guesses. In order, unknown guesses are skipped. A Play
        /// guess whose station is surely found wins at once, and the first Play guess with any find
        /// is kept until then. A guess that is not Play is chosen only if no Play guess with a find
        /// came before it. With nothing chosen, the first guess is parsed again. A failed station
        /// lookup counts as no find.
        /// </summary>
        private void RunVoice(List<string> heard)
        {
            var st = new AppStations(this);
            Task.Run(() =>
            {
                Voice.Cmd cmd = null;
                Voice.Found found = null;
                foreach (string h in heard)
                {
                    var c = Voice.Parse(h);
                    if (c.Kind == Voice.Kind.Unknown) continue;
                    if (c.Kind == Voice.Kind.Play)
                    {
                        Voice.Found fd = null;
                        try { fd = Voice.Find(c.What, st); } catch (Exception) { }
                        if (fd != null && (fd.Sure || found == null)) { cmd = c; found = fd; if (fd.Sure) break; }
                        if (cmd == null) cmd = c;
                    }
                    else
                    {
                        if (cmd != null && found != null) break;
                        cmd = c; break;
                    }
                }
                return Tuple.Create(cmd ?? Voice.Parse(heard[0]), found);
            }).ContinueWith(t =>
            {
                // A faulted or cancelled task, or a closed window, drops the command silently.
                if (t.Status != TaskStatus.RanToCompletion || IsDisposed) return;
                BeginInvoke(new Action(() => Act(t.Result.Item1, t.Result.Item2)));
            });
        }

        /// <summary>
        /// Carries out a parsed voice command on the window thread. "Playing" means the cast device
        /// while casting and the local player otherwise. Voice volume steps are 10, against 5 from
        /// the menu.
        /// </summary>
        private void Act(Voice.Cmd cmd, Voice.Found found)
        {
            bool playing = casting != null ? castPlaying : (player.Playing || player.Connecting);
            switch (cmd.Kind)
            {
                case Voice.Kind.Stop:
                    if (playing) PlayOrStop();
                    SayStatus("Stopped");
                    break;
                case Voice.Kind.Resume:
                    if (!playing)
                    {
                        // Tries the station loaded last, then the last one saved in settings, then
                        // the first favorite.
                        var last = casting != null ? castStation : player.Current;
                        if (last == null)
                            last = cfg.LastUrl.Length > 0
                                ? new Station { Name = cfg.LastName, Url = cfg.LastUrl, Country = cfg.LastCountry }
                                : favorites.FirstOrDefault();
                        if (last == null) SayStatus("Choose a station first.");
                        else PlayNamed(last);
                    }
                    else SayStatus("Already playing");
                    break;
                case Voice.Kind.Next: SkipFavorite(+1); break;
                case Voice.Kind.Previous: SkipFavorite(-1); break;
                case Voice.Kind.VolumeUp: ChangeVolume(+10); break;
                case Voice.Kind.VolumeDown: ChangeVolume(-10); break;
                case Voice.Kind.RecordStart:
                    if (player.Recording) SayStatus("Already recording");
                    else ToggleRecord();
                    break;
                case Voice.Kind.RecordStop:
                    if (player.Recording) ToggleRecord();
                    else SayStatus("Not recording");
                    break;
                case Voice.Kind.WhatsPlaying: if (casting != null) SayStatus(castStation != null && castPlaying ? castStation.Name + ", on " + casting.Name : "Nothing is playing on " + casting.Name); else SayStation(); break;
                case Voice.Kind.Weather: SayWeather(); break;
                case Voice.Kind.Last:
                    var lastPlayed = history.FirstOrDefault() ?? (cfg.LastUrl.Length > 0
                        ? new Station { Name = cfg.LastName, Url = cfg.LastUrl, Country = cfg.LastCountry } : null);
                    if (lastPlayed == null) SayStatus("Nothing was played yet.");
                    else PlayNamed(lastPlayed);
                    break;
                case Voice.Kind.Sleep:
                    if (cmd.Number == 0) { sleepEnd = null; SayStatus("Sleep timer off"); }
                    else { sleepEnd = DateTime.Now.AddMinutes(cmd.Number); SayStatus("The radio will stop in " + Minutes(TimeSpan.FromMinutes(cmd.Number))); }
                    RefreshState();
                    break;
                case Voice.Kind.Favorite:
                    // Favorites are numbered from 1 when spoken, so favorite 1 is index 0. A
                    // number out of range only reports how many there are.
                    if (cmd.Number >= 1 && cmd.Number <= favorites.Count)
                        PlayNamed(favorites[cmd.Number - 1]);
                    else SayStatus(favorites.Count == 0 ? "You have no favorites yet." : "You have " + favorites.Count + (favorites.Count == 1 ? " favorite." : " favorites."));
                    break;
                case Voice.Kind.Play:
                    // A lookup the code is unsure of asks first with a Yes or No box, and the
                    // station plays only on Yes.
                    if (found == null) SayStatus(Catalog.Ready ? "No station called " + cmd.What + " was found." : "The station list is still loading. Try again in a moment.");
                    else if (found.Sure) PlayNamed(found.Station);
                    else if (MessageBox.Show(this, "Did you mean " + found.Station + "?", "Voice command", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        PlayNamed(found.Station);
                    break;
                default:
                    SayStatus((cmd.What.Trim().Length > 0 ? "I heard: " + cmd.What + ". " : "") + "Say for example: play Love Radio, play Christian music, play news from the Philippines, play radio in Davao, stop, volume up, what is playing.");
                    break;
            }
        }

        /// <summary>
        /// With no saved place, the chooser opens first. If the user still gives none, nothing
        /// happens. The forecast is fetched in the background and its text, or an error, is spoken.
        /// </summary>
        private void SayWeather()
        {
            var place = Weather.Place.FromLine(cfg.WeatherPlace);
            if (place == null)
            {
                ChooseWeatherPlace();
                place = Weather.Place.FromLine(cfg.WeatherPlace);
                if (place == null) return;
            }
            SayStatus("Getting the weather...");
            Task.Run(() => Weather.Now(place)).ContinueWith(t =>
            {
                if (IsDisposed) return;
                BeginInvoke(new Action(() => SayStatus(t.Status == TaskStatus.RanToCompletion ? t.Result : "The weather could not be loaded. Check the internet.")));
            });
        }

        /// <summary>
        /// The saved place name fills the dialog. The chosen place is stored as its one-line form,
        /// the same one read by SayWeather and OpenNearMe.
        /// </summary>
        private void ChooseWeatherPlace()
        {
            var current = Weather.Place.FromLine(cfg.WeatherPlace);
            using (var d = new WeatherPlaceDialog(current != null && current.Name != null ? current.Name : ""))
            {
                if (d.ShowDialog(this) != DialogResult.OK || d.Result == null) return;
                cfg.WeatherPlace = d.Result.ToLine();
                cfg.Save();
                SayStatus("Weather for " + d.Result.Name);
            }
        }
    }
}
