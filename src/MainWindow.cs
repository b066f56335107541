/*
 * A Windows Forms editor for installment sales. It keeps a portfolio of SaleProject objects, one
 * of which is active in `model`, and edits the active sale through a set of tab pages. Before any
 * calculation or save, ReadInputs copies every control back into `model`. RefreshAll then runs
 * TaxCalculator.Calculate for the selected tax year and redraws the dashboard, payment totals,
 * worksheet, annual grid and portfolio grid. PopulateInputs does the reverse when a sale is
 * loaded, with the `loading` flag raised so control events do not start refreshes halfway through.
 * Portfolios persist as JSON through a timed local recovery file and explicit save/open. Payment
 * ledgers import from and export to CSV, and PDF output is gated by validation and License6252.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using WelnoRio.Form6252;

namespace WelnoRio.Form6252 {
    /// <summary>
    /// The form owns every control as a field, and its handlers talk to each other through those
    /// fields rather than through events of their own. Each path in this class that replaces
    /// `model` either adds the new sale to `portfolioSales` or picks it from that list. The
    /// portfolio grid, the save code and the `activeIndex` written to files all rely on finding the
    /// active sale in that list.
    /// </summary>
    public sealed class MainWindow : Form {
        /// <summary>
        /// Shared palette for the static builder helpers. Navy is used for headings and grid
        /// headers, Blue for primary buttons and section bars, and Pale as the background of cards,
        /// calculated cells and read-only fields.
        /// </summary>
        private static readonly Color Navy = Color.FromArgb(21,49,92), Blue = Color.FromArgb(38,91,161);
        private static readonly Color Pale = Color.FromArgb(239,247,255), Ink = Color.FromArgb(34,53,80), Muted = Color.FromArgb(99,113,132), LineColor = Color.FromArgb(213,224,238);
        private static readonly Color NavPale = Color.FromArgb(228,242,255), NavSelected = Color.FromArgb(196,225,250);
        /// <summary>
        /// Bounds for every tax-year selection. YearCombo lists EditionYear down to
        /// FirstSupportedTaxYear, and SetYearValue clamps into that range. The annual grid and
        /// annual CSV stop at EditionYear, and GenerateFormPdf refuses any year other than
        /// EditionYear.
        /// </summary>
        public const int EditionYear = 2026;
        public const int FirstSupportedTaxYear = 2023;
        /// <summary>
        /// Per-user folder under local application data. It holds the autosave file with its .tmp
        /// and .backup companions, archived declined recoveries and the preview_*.pdf files that
        /// CleanupOldPreviews prunes.
        /// </summary>
        private static readonly string RecoveryFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelnoRio", "Form6252Manager", "Edition2026");
        private static readonly string RecoveryPath = Path.Combine(RecoveryFolder, "autosave.poi6252");
        /// <summary>
        /// Indexed by form line number, so entry n describes line n. Entries 0–4 are blank
        /// placeholders that keep this offset. RefreshWorksheet reads indexes 5–37, and the default
        /// case of UpdateLineExplanation also reads here, so the array must keep one entry per line
        /// up to 37.
        /// </summary>
        private static readonly string[] LineDescriptions = new string[] {
            "",
            "", 
            "", 
            "", 
            "", 
            "Selling price including assumed debt (exclude interest)",
            "Mortgages and other debts buyer assumed", 
            "Line 5 minus line 6", 
            "Cost or other basis of property sold", 
            "Depreciation allowed or allowable", 
            "Adjusted basis: line 8 minus line 9", 
            "Commissions and selling expenses", 
            "Income recapture calculated using Form 4797, Part III", 
            "Adjusted installment-sale basis: lines 10 + 11 + 12", 
            "Gross gain: line 5 minus line 13", 
            "Excluded gain on main home (if allowed)", 
            "Gross profit: line 14 minus line 15", 
            "Excess buyer-assumed debt over installment basis", 
            "Contract price: lines 7 + 17", 
            "Gross profit percentage: line 16 / line 18",
            "Deemed payment in year of sale (line 17)", 
            "Payments RECEIVED in this tax year (excluding interest)", 
            "Line 20 plus line 21", 
            "Payments and deemed amounts in prior years", 
            "Installment sale income: line 22 x line 19",
            "Ordinary portion of line 24 (manual professional entry)", 
            "Line 24 minus line 25",
            "Related party name, address and taxpayer ID (entered)",
            "Did related party make a second disposition this tax year?",
            "Line 29 exception to related-party second-disposition rule",
            "Cumulative amount realized by related party",
            "Original contract price from line 18",
            "Smaller of line 30 or line 31",
            "Total payments received through tax year: lines 22 + 23",
            "Line 32 less line 33; not below zero",
            "Line 34 multiplied by original gross profit percentage",
            "Ordinary income portion of line 35 (preparer input)",
            "Related-party gain: line 35 minus line 36"
        };

        /// <summary>
        /// The sale being edited. ReadInputs writes into it and PopulateInputs reads from it, so
        /// after switching sales PopulateInputs must run before any ReadInputs. Otherwise the
        /// previous sale's control values would be copied into the new model.
        /// </summary>
        private SaleProject model;
        /// <summary>
        /// Path of the last portfolio saved or opened. It is used only to propose a file name in
        /// SaveProject. Restoring from recovery clears it, so a restored session does not suggest a
        /// file it did not come from.
        /// </summary>
        private string currentPath = "";
        /// <summary>
        /// Re-entrancy guard. While it is true, ReadInputs, ReadRelatedEditor, RefreshAll,
        /// UpdateLineExplanation and the control change handlers do nothing. Programmatic control
        /// updates therefore neither read half-filled controls back into the model nor start nested
        /// refreshes.
        /// </summary>
        private bool loading;
        /// <summary>
        /// Fires TryAutoSave every minute once recovery has been offered. It is stopped and
        /// restarted around the closing save.
        /// </summary>
        private Timer autosaveTimer;
        private DateTime lastAutosavedUtc = DateTime.MinValue;
        private Label lblSaveState;
        private TabControl tabs;
        private TabPage dashboardTab, detailsTab, paymentsTab, worksheetTab, annualTab, projectsTab;
        /// <summary>
        /// Every sale in the open portfolio, in display order. Row i of portfolioGrid is built from
        /// element i, and SwitchSale and DeleteSale use the grid row index directly as the list
        /// index.
        /// </summary>
        private List<SaleProject> portfolioSales = new List<SaleProject>();
        private DataGridView portfolioGrid;
        private ComboBox dashboardYear;
        private Label lblCurrentSale, lblCurrentYear, lblReviewCount;
        private TextBox txtLineExplanation;
        private Panel validationPanel;
        /// <summary>
        /// Toggled by the validation header button. When collapsed, the warnings list is hidden and
        /// the panel shrinks from 136 to 43 pixels.
        /// </summary>
        private bool reviewsExpanded = true;
        private Label lblTitle, lblSale, lblProfit, lblRatio, lblYearGain, lblReceived, lblInterest, lblPlanned, lblStatus;
        private ListBox lstWarnings;
        private Panel detailsBody;
        private TextBox txtSeller, txtTaxpayerId, txtProperty;
        private ComboBox cboCode;
        private DateTimePicker dtAcquired, dtSold, dtDue;
        private PlainNumberBox numPrice, numDebt, numBasis, numDepreciation, numExpenses, numRecapture, numExclusion, numDown, numApr, numMonths, numLine25;
        private ComboBox numYear;
        private CheckBox chkRelated, chkPriceKnown, chkComplex;
        private DataGridView paymentGrid, worksheetGrid, annualGrid;
        private TableLayoutPanel worksheetLayout;
        private Panel relatedPartyEditor;
        private Label lblRelatedEditorTitle, lblRelatedNotice;
        private ComboBox cboRPRelatedSale;
        private TextBox txtRPName, txtRPAddress, txtRPTin, txtRPDate, txtRPAmount, txtRPLine36, txtRPExplanation;
        private CheckBox chkRPSecond, chkRelatedDepreciableReviewed;
        private ComboBox cboRPException;
        /// <summary>
        /// The tax year whose related-party disposition the Part III editor is currently showing.
        /// ReadRelatedEditor writes into this year, not into the year now selected in numYear. The
        /// year-change handler therefore has to read the editor before PopulateRelatedEditor moves
        /// this field to the new year.
        /// </summary>
        private int relatedEditingYear = EditionYear;
        private Label lblPaymentsSummary, lblFormNote;
        /// <summary>
        /// Maps each tab page to its sidebar button so UpdateNavigation can highlight the button of
        /// the visible page. The Sales Portfolio page has no entry, because no sidebar button is
        /// created for it.
        /// </summary>
        private Dictionary<TabPage,Button> navButtons = new Dictionary<TabPage,Button>();
        private Panel heroPanel, dashboardBody;
        private Font fontMain, fontStrong, fontHeading, fontSmall;
        /// <summary>
        /// A text box that stores a decimal as culture-formatted text. Reading Value parses and
        /// range-checks the text and throws if either check fails. Setting Value rewrites the text
        /// with DecimalPlaces decimals. The Validating handler round-trips Value, so valid input is
        /// reformatted and invalid input keeps the focus with a warning.
        /// </summary>
        internal sealed class PlainNumberBox : TextBox {
            /// <summary>
            /// Inclusive range checked by both the getter and the setter. Callers such as Clamp
            /// read these fields to keep model values inside the box before assigning.
            /// </summary>
            public decimal Maximum = 999999999M;
            public decimal Minimum = 0M;
            /// <summary>
            /// A value of 0 formats with "N0", and any other value n formats with "Nn". For
            /// example, 3 gives "N3", so the rate box shows 5.250 while a two-decimal box shows
            /// 1,234.50 under a period-decimal culture.
            /// </summary>
            public int DecimalPlaces;
            /// <summary>
            /// Each read parses the current text again. For example, "12,500.00" under an en-US
            /// culture yields 12500.00, and text above Maximum throws ArgumentOutOfRangeException.
            /// Callers such as AmountFor catch these exceptions to add the line label.
            /// </summary>
            public decimal Value {
                get { decimal v;
                    if (!TryParseAmount(this.Text, out v))
                        throw new FormatException("Enter a valid amount: '" + this.Text + "'.");
                    if (v < Minimum || v > Maximum) throw new ArgumentOutOfRangeException("Value", "Amount must be between " + Minimum + " and " + Maximum + ".");
                    return v; }
                // The range check runs before Text is touched, so an out-of-range assignment
                // leaves the previous text in the box.
                set { if (value < Minimum || value > Maximum) throw new ArgumentOutOfRangeException("Value");
                    this.Text = value.ToString(DecimalPlaces == 0 ? "N0" : "N" + DecimalPlaces, CultureInfo.CurrentCulture); }
            }
            /// <summary>
            /// The current culture is tried first and invariant culture second. This lets a
            /// period-decimal amount such as "1234.56" still be accepted under a comma-decimal
            /// culture: a current group separator not followed by exactly three digits cannot be
            /// one, so that text skips the current culture. NumberStyles.Currency also allows a
            /// currency symbol and thousands separators.
            /// </summary>
            internal static bool TryParseAmount(string text, out decimal v) {
                // Worked example under a culture whose group separator is "." and decimal
                // separator is ",". For "1234.56", the "." is followed by "56", which is not three
                // digits, so the text is flagged and read with the invariant culture as 1234.56.
                // For "1.234,56", the "." is followed by "234" and then a non-digit, so it is not
                // flagged and the current culture reads 1234.56.
                bool misplacedGroup = System.Text.RegularExpressions.Regex.IsMatch(text ?? "", System.Text.RegularExpressions.Regex.Escape(NumberFormatInfo.CurrentInfo.CurrencyGroupSeparator) + @"(?!\d{3}(?!\d))");
                // Short-circuit order: the current culture is tried only when no group separator
                // is misplaced. The invariant culture is tried whenever the first attempt is
                // skipped or fails. This second attempt is also what lets the invariant "0.00"
                // text written into the Part III boxes parse under any culture.
                return (!misplacedGroup && decimal.TryParse(text, NumberStyles.Currency, CultureInfo.CurrentCulture, out v)) || decimal.TryParse(text, NumberStyles.Currency, CultureInfo.InvariantCulture, out v);
            }
            /// <summary>
            /// The starting text "0.00" is replaced as soon as an initializer sets Value, as Amount
            /// does, so boxes with 0 or 3 decimals show "0" or "0.000".
            /// </summary>
            public PlainNumberBox() { this.Font = new Font("Segoe UI", 9.3F); TextAlign = HorizontalAlignment.Right; this.Text = "0.00";
                Validating += delegate(object sender, System.ComponentModel.CancelEventArgs e){
                    // Reading and writing Value back normalises what was typed. For example,
                    // "1234.5" in a two-decimal en-US box becomes "1,234.50". Any parse or range
                    // exception cancels the focus change instead.
                    try { decimal keep = Value; Value = keep; }
                    catch (Exception ex){ e.Cancel = true; MessageBox.Show(this.FindForm(), ex.Message, "Check entered amount", MessageBoxButtons.OK, MessageBoxIcon.Warning); this.SelectAll(); }
                };
            }
        }

        /// <summary>
        /// Construction order matters here. The fonts are created before CreateInterface because
        /// the builders read fontMain and fontStrong. The blank sale is added to the portfolio
        /// before PopulateInputs copies it into the controls. RefreshAll runs last so the first
        /// view shows calculated figures.
        /// </summary>
        public MainWindow() {
            this.Text = "Form 6252 Manager"; StartPosition = FormStartPosition.CenterScreen; MinimumSize = new Size(1120,760); Size = new Size(1360,890);
            Font = fontMain = new Font("Segoe UI", 9.25F, FontStyle.Regular); fontStrong = new Font("Segoe UI", 9.5F, FontStyle.Bold); fontHeading = new Font("Segoe UI", 16.0F, FontStyle.Bold); fontSmall = new Font("Segoe UI", 8.3F, FontStyle.Regular); BackColor = Color.White; AutoScaleMode = AutoScaleMode.Font;
            // A missing or unreadable icon file falls back to the system application icon, so a
            // damaged assets folder does not stop the window from opening.
            try { string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","WelnoRio.ico"); Icon = File.Exists(iconPath)?new Icon(iconPath):SystemIcons.Application; } catch { Icon = SystemIcons.Application; }
            // Runs once at start-up, before any new preview is written, so only previews left by
            // earlier sessions are candidates for removal.
            CleanupOldPreviews();
            model = new SaleProject(); portfolioSales.Add(model); CreateInterface(); PopulateInputs(); RefreshAll();
            // 60000 ms is one minute. The timer calls TryAutoSave(false), so a failed save on a
            // tick only changes the footer text and shows no dialog.
            autosaveTimer = new Timer(); autosaveTimer.Interval = 60000; autosaveTimer.Tick += delegate { TryAutoSave(false); };
            // Recovery is offered only after the window is shown, so its message box has a visible
            // owner. Autosave starts once the offer is answered, so a tick while it waits cannot
            // write the blank startup sale over the recovery file.
            Shown += delegate { BeginInvoke(new Action(delegate { OfferRecovery(); autosaveTimer.Start(); })); };
            // The timer is stopped before the final save so that a tick cannot run at the same
            // moment, and started again when the close is cancelled (for example by a failed
            // amount check), so autosave goes on. On closing, a failed save is reported to the
            // user instead of shown only in the footer.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (autosaveTimer != null) autosaveTimer.Stop(); TryAutoSave(true); if (e.Cancel && autosaveTimer != null) autosaveTimer.Start(); };
        }
        /// <summary>
        /// AutoSize is off, so every label is sized explicitly, usually through At or docking. Each
        /// call creates its own Font, which ShowAbout relies on when it disposes the fonts of its
        /// controls.
        /// </summary>
        private static Label Label(string text, int size, bool bold, Color color) {
            return new Label { Text=text, AutoSize=false, ForeColor=color, TextAlign=ContentAlignment.MiddleLeft, Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular) };
        }
        /// <summary>
        /// Width grows by about 7 pixels per character, with a minimum of 104. For example, "Add
        /// payment" has 11 characters, gives 18 + 77 = 95 and is widened to 104, while "Generate
        /// Form 6252 PDF" has 22 characters and gets 172.
        /// </summary>
        private static Button Button(string text, EventHandler click, bool primary) {
            Button b=new Button { Text=text, Height=31, Width=Math.Max(104,18+text.Length*7), FlatStyle=FlatStyle.Flat, BackColor=primary?Blue:Color.White, ForeColor=primary?Color.White:Ink, Font=new Font("Segoe UI",9,FontStyle.Bold), Cursor=Cursors.Hand };
            b.FlatAppearance.BorderSize=1; b.FlatAppearance.BorderColor=primary?Blue:LineColor;
            if (click!=null) b.Click+=click;
            return b;
        }
        private static Panel HeaderPanel() { return new Panel { BackColor=Navy, Height=76, Dock=DockStyle.Top }; }
        /// <summary>
        /// Sets position and size in one call for the fixed-pixel layouts used throughout the
        /// window.
        /// </summary>
        private static void At(Control c, int x,int y,int w,int h){ c.Left=x;c.Top=y;c.Width=w;c.Height=h; }
        /// <summary>
        /// Buttons are stacked at the caller's `top` offset, 49 pixels apart, and their width
        /// follows the 238-pixel sidebar column. The three spaces before the title act as a left
        /// indent.
        /// </summary>
        private Button SidebarButton(Panel nav, string title, TabPage page, int top, bool action) {
            Button b=new Button(); b.Text="   "+title; b.TextAlign=ContentAlignment.MiddleLeft; b.Font=new Font("Segoe UI",10.5F,FontStyle.Regular); b.ForeColor=Navy; b.BackColor=NavPale; b.FlatStyle=FlatStyle.Flat; b.FlatAppearance.BorderSize=0; b.FlatAppearance.MouseOverBackColor=Color.FromArgb(208,234,255); b.Cursor=Cursors.Hand; At(b,0,top,238,49); b.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; nav.Controls.Add(b);
            // A page button switches tabs and also refreshes directly. The refresh still happens
            // when the page is already selected, because SelectedIndexChanged does not fire in
            // that case.
            if (page!=null) { navButtons.Add(page,b); b.Click+=delegate { tabs.SelectedTab=page; UpdateNavigation(); RefreshAll(); }; }
            else if (action) b.Click+=delegate { this.GenerateFormPdf(); };
            return b;
        }
        /// <summary>
        /// Selects the first worksheet line and scrolls to the top. The guard skips the work unless
        /// the worksheet page is showing and its grid has a handle and room for at least one row
        /// below the header. Setting CurrentCell or the scroll index on a grid without room raises
        /// InvalidOperationException.
        /// </summary>
        private void FocusFirstWorksheetLine() {
            if (tabs == null || tabs.SelectedTab != worksheetTab || worksheetGrid == null || worksheetGrid.IsDisposed || !worksheetGrid.IsHandleCreated || !worksheetGrid.Visible || worksheetGrid.Rows.Count == 0 || worksheetGrid.ClientSize.Height <= worksheetGrid.ColumnHeadersHeight + worksheetGrid.RowTemplate.Height)
                return;
            try { worksheetGrid.ClearSelection(); worksheetGrid.CurrentCell = worksheetGrid.Rows[1].Cells[0]; worksheetGrid.FirstDisplayedScrollingRowIndex = 0; UpdateLineExplanation(); }
            catch (InvalidOperationException) {}
            catch (ArgumentOutOfRangeException) {}
        }
        /// <summary>
        /// Scrolls the newly shown page back to its top. It is posted with BeginInvoke from the
        /// tab-change and Shown handlers so it runs after the page has been laid out. Scroll
        /// positions set before layout can be lost or raise InvalidOperationException, which is
        /// ignored here.
        /// </summary>
        private void ResetActivePageScroll() {
            try {
            if (tabs == null || tabs.IsDisposed) return;
            if (tabs.SelectedTab == dashboardTab && dashboardBody != null) { dashboardBody.AutoScrollPosition = new Point(0,0); dashboardBody.VerticalScroll.Value = dashboardBody.VerticalScroll.Minimum; dashboardBody.PerformLayout(); }
            if (tabs.SelectedTab == worksheetTab) FocusFirstWorksheetLine();
            if (tabs.SelectedTab == detailsTab && detailsBody != null) { detailsBody.AutoScrollPosition = new Point(0,0); if (detailsBody.VerticalScroll.Visible) detailsBody.VerticalScroll.Value = detailsBody.VerticalScroll.Minimum; detailsBody.PerformLayout(); }
            // The payment grid is not an auto-scroll panel, so it is reset by showing its header
            // again and scrolling to the first row, and only when rows exist.
            if (tabs.SelectedTab == paymentsTab && paymentGrid != null) { paymentGrid.ColumnHeadersVisible = true; if (paymentGrid.Rows.Count > 0) paymentGrid.FirstDisplayedScrollingRowIndex = 0; }
            } catch (InvalidOperationException) {}
        }
        /// <summary>
        /// Every call replaces each button's font with a new one, so the bold face follows the
        /// selected page.
        /// </summary>
        private void UpdateNavigation() {
            foreach (KeyValuePair<TabPage,Button> item in navButtons) { bool selected = tabs.SelectedTab == item.Key; item.Value.BackColor = selected ? NavSelected : NavPale; item.Value.ForeColor = selected ? Color.FromArgb(16,70,130) : Navy; item.Value.Font = new Font("Segoe UI",10.5F,selected?FontStyle.Bold:FontStyle.Regular); }
        }
        /// <summary>
        /// Root layout has three rows: a 77-pixel header, the body and a 32-pixel footer. The body
        /// splits into a 238-pixel sidebar and a content area with an action bar above a tab
        /// control. The tab strip is hidden, so pages are changed only by the sidebar and action
        /// buttons.
        /// </summary>
        private void CreateInterface() {
            TableLayoutPanel root = new TableLayoutPanel(); root.Dock=DockStyle.Fill; root.ColumnCount=1; root.RowCount=3;
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,77)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); root.RowStyles.Add(new RowStyle(SizeType.Absolute,32));
            root.Margin=Padding.Empty; root.Padding=Padding.Empty; this.Controls.Add(root);
            Panel header=HeaderPanel(); header.Dock=DockStyle.Fill; header.BackColor=Color.FromArgb(7,45,88); root.Controls.Add(header,0,0);
            PictureBox icon=new PictureBox(); At(icon,20,11,52,52); icon.BackColor=Color.Transparent; icon.SizeMode=PictureBoxSizeMode.Zoom; string iconPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","WelnoRio_header.png");
            // Image.FromFile keeps the file open for as long as the image exists. When the header
            // image is missing, the window icon is drawn instead.
            if (File.Exists(iconPath)) icon.Image=Image.FromFile(iconPath); else icon.Image=Icon.ToBitmap();
            header.Controls.Add(icon);
            LinkLabel website=new LinkLabel(); website.Text="WelnoRio.com"; website.LinkColor=Color.White; website.ActiveLinkColor=Color.FromArgb(180,225,255); website.VisitedLinkColor=Color.White; website.Font=new Font("Segoe UI",15,FontStyle.Bold); website.LinkBehavior=LinkBehavior.HoverUnderline; At(website,80,13,300,31); website.LinkClicked+=delegate { OpenWebsite(); }; header.Controls.Add(website);
            Label ownerSubtitle=Label("Installment sale tax and payment software",9,false,Color.FromArgb(189,214,243)); At(ownerSubtitle,81,44,440,19); header.Controls.Add(ownerSubtitle);
            // Docked right inside the header, so it stays at the right edge when the window is
            // resized, while the fixed-position controls stay at the left.
            Label version=Label("FORM 6252  |  2026 EDITION",12,true,Color.White); version.Dock=DockStyle.Right; version.Width=290; version.TextAlign=ContentAlignment.MiddleCenter; header.Controls.Add(version);
            TableLayoutPanel body=new TableLayoutPanel(); body.ColumnCount=2; body.RowCount=1; body.Dock=DockStyle.Fill; body.Margin=Padding.Empty; body.Padding=Padding.Empty; body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,238)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); root.Controls.Add(body,0,1);
            Panel nav=new Panel(); nav.BackColor=NavPale; nav.Dock=DockStyle.Fill; body.Controls.Add(nav,0,0);
            Label workspaceLabel=Label("WORKSPACE",9,true,Color.FromArgb(57,100,148)); At(workspaceLabel,18,15,198,24); nav.Controls.Add(workspaceLabel);
            Panel content=new Panel(); content.Dock=DockStyle.Fill; content.BackColor=Color.FromArgb(247,249,253); body.Controls.Add(content,1,0);
            Panel actions=new Panel(); actions.Dock=DockStyle.Top; actions.Height=58; actions.BackColor=Color.White; actions.Padding=new Padding(14,10,4,8); content.Controls.Add(actions);
            FlowLayoutPanel row=new FlowLayoutPanel(); row.Dock=DockStyle.Fill; row.WrapContents=false; row.FlowDirection=FlowDirection.LeftToRight;
            row.Controls.Add(Button("+ New sale", delegate { NewBlank(); }, false));
            row.Controls.Add(Button("Manage sales / Open portfolio", delegate { ShowSaleManager(); }, false));
            row.Controls.Add(Button("Save portfolio", delegate { SaveProject(); }, false));
            row.Controls.Add(Button("Generate Form 6252 PDF", delegate { GenerateFormPdf(); }, true));
            row.Controls.Add(Button("Load example", delegate { LoadExample(); }, false));
            row.Controls.Add(Button("Register 2026", delegate { ShowRegistration(); }, false));
            actions.Controls.Add(row);
            // The tabs are made invisible through FlatButtons, a fixed item size of 0×1 and zero
            // padding. The selection handler refreshes unless a load is in progress, and it defers
            // the scroll reset so it runs after layout.
            tabs=new TabControl(); tabs.Dock=DockStyle.Fill; tabs.Appearance=TabAppearance.FlatButtons; tabs.ItemSize=new Size(0,1); tabs.SizeMode=TabSizeMode.Fixed; tabs.Margin=Padding.Empty; tabs.Padding=new Point(0,0); tabs.SelectedIndexChanged += delegate { UpdateNavigation(); if (!loading) RefreshAll(); if (IsHandleCreated) BeginInvoke(new Action(ResetActivePageScroll)); };
            dashboardTab=new TabPage("Dashboard"); detailsTab=new TabPage("Sale Details"); paymentsTab=new TabPage("Payment Ledger"); worksheetTab=new TabPage("Tax Year Calculation"); annualTab=new TabPage("Annual Summary"); projectsTab=new TabPage("Sales Portfolio"); tabs.TabPages.AddRange(new TabPage[] { dashboardTab, detailsTab, paymentsTab, worksheetTab, annualTab, projectsTab });
            foreach (TabPage page in tabs.TabPages) { page.BackColor=Color.White; page.Padding=new Padding(12); }
            // Docking works through the z-order from the back. Bringing the tabs to the front last
            // means they are docked last and fill the space left below the action bar docked at
            // the top.
            content.Controls.Add(tabs); actions.BringToFront(); tabs.BringToFront();
            // Pages keep their first small size under Mono until the tab control is created, so they are
            // sized here, before they are built, for the controls anchored inside them.
            foreach (TabPage page in tabs.TabPages) page.Bounds=tabs.DisplayRectangle;
            // Five page buttons, 49 pixels apart from top 43. The Sales Portfolio page has no
            // sidebar entry and is reached through "Manage sales / Open portfolio".
            SidebarButton(nav,"Dashboard",dashboardTab,43,false);
            SidebarButton(nav,"Sale Details",detailsTab,92,false);
            SidebarButton(nav,"Payment Schedule",paymentsTab,141,false);
            SidebarButton(nav,"Form 6252 Calculations",worksheetTab,190,false);
            SidebarButton(nav,"Annual Summary",annualTab,239,false);
            Label actionsHeading=Label("DOCUMENTS",9,true,Color.FromArgb(85,128,181)); At(actionsHeading,18,312,198,22); nav.Controls.Add(actionsHeading);
            SidebarButton(nav,"Generate Form 6252 PDF",null,347,true);
            // Docked to the bottom of the sidebar, so the support buttons stay at its lower edge
            // however tall the window is.
            Panel support=new Panel(); support.Dock=DockStyle.Bottom; support.Height=141; support.BackColor=Color.FromArgb(210,232,251); nav.Controls.Add(support);
            Label supportHeading=Label("SUPPORT",9,true,Color.FromArgb(62,107,151)); At(supportHeading,18,8,198,22); support.Controls.Add(supportHeading);
            // Passing a null page with action false leaves the button without a handler, so the
            // About and Registration clicks are attached here.
            Button about=SidebarButton(support,"About / Publisher",null,34,false); about.Click+=delegate { ShowAbout(); };
            Button reg=SidebarButton(support,"Registration / Passcode",null,83,false); reg.Click+=delegate { ShowRegistration(); };
            Panel footer=new Panel(); footer.Dock=DockStyle.Fill; footer.BackColor=Color.FromArgb(235,242,250);
            Label footerText=Label("Form 6252 Manager — 2026 edition • 2023–2026 worksheets • Official 2026 PDF",8,false,Muted);
            footerText.Dock=DockStyle.Fill; footerText.Padding=new Padding(16,0,0,0); footer.Controls.Add(footerText); root.Controls.Add(footer, 0, 2);
            // Footer status text. TryAutoSave overwrites it with the time of the last recovery
            // save or with a failure notice.
            lblSaveState=Label("Autosave: enabled — recovery kept on this computer",8,false,Muted); lblSaveState.Dock=DockStyle.Right; lblSaveState.Width=390; lblSaveState.TextAlign=ContentAlignment.MiddleRight; footer.Controls.Add(lblSaveState);
            // Each builder fills one tab page and assigns the control fields that later code
            // reads. UpdateNavigation runs after all sidebar buttons exist so the first page is
            // highlighted.
            BuildDashboard(); BuildDetails(); BuildPayments(); BuildWorksheet(); BuildAnnual(); BuildProjects(); UpdateNavigation();
            Shown += delegate { BeginInvoke(new Action(ResetActivePageScroll)); };
        }
        private Panel Card(string heading, out Label value) {
            Panel p=new Panel(); p.Width=255; p.Height=104; p.BackColor=Pale; p.Margin=new Padding(0,0,12,10);
            Label h=Label(heading.ToUpperInvariant(),9,true,Muted); At(h,15,11,225,22); p.Controls.Add(h);
            value=Label("$0.00",19,true,Navy); At(value,14,43,232,45); p.Controls.Add(value); return p;
        }
        /// <summary>
        /// The dashboard uses fixed pixel positions inside a scrolling panel. Its Resize handler
        /// only stretches widths and moves the right-hand controls, and the vertical layout stays
        /// fixed.
        /// </summary>
        private void BuildDashboard() {
            Panel area=new Panel(); dashboardBody=area; area.Dock=DockStyle.Fill; area.AutoScroll=true; area.BackColor=Color.White; dashboardTab.Controls.Add(area);
            Panel hero=new Panel(); heroPanel=hero; At(hero,9,14,1030,185); hero.BackColor=Color.FromArgb(222,238,253); string heroPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","hero_dashboard_seamless.jpg"); if(File.Exists(heroPath)){hero.BackgroundImage=Image.FromFile(heroPath);hero.BackgroundImageLayout=ImageLayout.Stretch;} area.Controls.Add(hero);
            lblTitle=Label("Form 6252 Manager",21,true,Color.FromArgb(11,48,94)); lblTitle.BackColor=Color.Transparent; At(lblTitle,27,20,470,49); hero.Controls.Add(lblTitle);
            Label subtitle=Label("INSTALLMENT SALE INCOME",11,true,Color.FromArgb(16,92,170)); subtitle.BackColor=Color.Transparent; At(subtitle,27,72,435,29); hero.Controls.Add(subtitle);
            Label desc=Label("Track installment sales and payments across tax years.\nCalculate gain and prepare the official IRS Form 6252.",10,false,Ink); desc.BackColor=Color.Transparent; At(desc,27,105,470,66); hero.Controls.Add(desc);

            Label quickHeading=Label("SALE AT A GLANCE",11,true,Navy); At(quickHeading,9,208,480,30); area.Controls.Add(quickHeading);
            // Four equal columns of 25% each, so the four summary cards share the width evenly as
            // the page is resized.
            TableLayoutPanel cards=new TableLayoutPanel(); cards.ColumnCount=4; cards.RowCount=1; for(int ci=0;ci<4;ci++) cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25)); At(cards,9,241,1030,102); cards.BackColor=Color.White;
            cards.Controls.Add(DashboardCard("SELLING PRICE  /  LINE 5", out lblSale),0,0); cards.Controls.Add(DashboardCard("GROSS PROFIT  /  LINE 16", out lblProfit),1,0); cards.Controls.Add(DashboardCard("GROSS PROFIT RATIO", out lblRatio),2,0); cards.Controls.Add(DashboardCard("CURRENT YEAR GAIN  /  LINE 24", out lblYearGain),3,0);
            area.Controls.Add(cards);
            Panel current=new Panel(); current.BackColor=Pale; At(current,9,357,1030,146); area.Controls.Add(current);
            Label currentHeading=Label("CURRENT SALE",11,true,Navy); At(currentHeading,17,9,250,28); current.Controls.Add(currentHeading);
            lblCurrentSale=Label("No sale selected",11,true,Blue); At(lblCurrentSale,17,41,580,29); lblCurrentSale.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; current.Controls.Add(lblCurrentSale);
            lblCurrentYear=Label("Tax year",9,true,Navy); At(lblCurrentYear,655,42,72,29); current.Controls.Add(lblCurrentYear);
            // The dashboard year only forwards to numYear, whose handler does the real work and
            // sets this combo back. The inequality checks on both sides stop the two combos from
            // triggering each other in a loop.
            dashboardYear=YearCombo(); At(dashboardYear,738,42,110,29); dashboardYear.SelectedIndexChanged+=delegate { if (!loading && numYear!=null && YearValue(numYear)!=YearValue(dashboardYear)) SetYearValue(numYear,YearValue(dashboardYear)); }; current.Controls.Add(dashboardYear);
            lblReceived=Label("Received principal: $0.00",9,true,Ink); At(lblReceived,17,99,327,27); current.Controls.Add(lblReceived);
            lblInterest=Label("Received interest: $0.00",9,false,Ink); At(lblInterest,361,99,300,27); current.Controls.Add(lblInterest);
            lblPlanned=Label("Planned principal: $0.00",9,false,Muted); At(lblPlanned,683,99,320,27); current.Controls.Add(lblPlanned);

            Panel validation=new Panel(); validationPanel=validation; At(validation,9,517,1030,136); validation.BackColor=Color.White;
            // The label text uses "&&" because a single "&" in a button caption would mark a
            // mnemonic.
            Button reviews=Button("VALIDATION && REVIEW  -  Hide / Show", delegate { reviewsExpanded=!reviewsExpanded; lstWarnings.Visible=reviewsExpanded; validationPanel.Height=reviewsExpanded?136:43; }, false); At(reviews,3,4,315,34); validation.Controls.Add(reviews);
            lblStatus=Label("Validation",9,true,Blue); At(lblStatus,338,4,685,34); validation.Controls.Add(lblStatus);
            lstWarnings=new ListBox(); lstWarnings.Font=fontMain; lstWarnings.BorderStyle=BorderStyle.FixedSingle; At(lstWarnings,3,44,1022,83); lstWarnings.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            // Routes a double-clicked message to the page where it can be fixed, by matching
            // keywords in its lowercased text. "part iii" or "related-party" opens the worksheet,
            // and "payment", "receipt" or "ledger" opens the ledger. Any other message opens Sale
            // Details. Matching works on the "STOP:"/"Review:" lines that RefreshAll writes.
            lstWarnings.DoubleClick += delegate { if (lstWarnings.SelectedItem!=null) { string m=lstWarnings.SelectedItem.ToString().ToLowerInvariant(); if (m.Contains("part iii") || m.Contains("related-party")) tabs.SelectedTab=worksheetTab; else if (m.Contains("payment") || m.Contains("receipt") || m.Contains("ledger")) tabs.SelectedTab=paymentsTab; else tabs.SelectedTab=detailsTab; } };
            validation.Controls.Add(lstWarnings);
            area.Controls.Add(validation);
            // The minimum height keeps a vertical scrollbar available when the window is shorter
            // than the stacked panels, which reach about 653 pixels.
            area.AutoScrollMinSize=new Size(0,660);
            area.Resize += delegate {
                // Worked example: a client width of 1100 gives pageWidth 1070, puts the year label
                // at max(475, 695) = 695 and the planned label at max(625, 732) = 732. Below 770
                // pixels of client width, pageWidth stays at 740 and the panel scrolls
                // horizontally.
                int pageWidth=Math.Max(740,area.ClientSize.Width-30);
                hero.Width=pageWidth; cards.Width=pageWidth; current.Width=pageWidth; validation.Width=pageWidth;
                lblCurrentYear.Left=Math.Max(475,pageWidth-375); dashboardYear.Left=lblCurrentYear.Right+10; lblPlanned.Left=Math.Max(625,pageWidth-338);
            };
            area.PerformLayout();
        }
        /// <summary>
        /// Unlike fixed-size panels, this card docks to fill its table cell and anchors its labels
        /// left and right, so the card widens with the 25% column.
        /// </summary>
        private Panel DashboardCard(string heading, out Label value) {
            Panel p=new Panel(); p.Dock=DockStyle.Fill; p.BackColor=Pale; p.Margin=new Padding(0,0,9,0);
            Label h=Label(heading,8,true,Muted); At(h,12,9,245,27); h.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; p.Controls.Add(h);
            value=Label("$0.00",18,true,Navy); At(value,12,39,255,49); value.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; p.Controls.Add(value); return p;
        }
        private Button ActionTile(string text, EventHandler click) {
            Button b=Button(text,click,false); b.Dock=DockStyle.Fill; b.Margin=new Padding(4); b.BackColor=Color.White; b.ForeColor=Blue; b.Font=fontStrong; return b;
        }
        /// <summary>
        /// Two-column form table with a 237-pixel label column and an editor column that fills the
        /// rest, built from fixed 43-pixel rows. The title is stored in Tag.
        /// </summary>
        private TableLayoutPanel GroupTable(string title,int rows){
            TableLayoutPanel t=new TableLayoutPanel(); t.ColumnCount=2; t.RowCount=rows; t.Dock=DockStyle.Top; t.Padding=new Padding(14,15,14,14); t.AutoSize=true; t.BackColor=Pale; t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,237)); t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            for(int i=0;i<rows;i++) t.RowStyles.Add(new RowStyle(SizeType.Absolute,43)); t.Tag=title; return t;
        }
        /// <summary>
        /// The label goes in column 0 and the editor in column 1 of the given row. Both fill their
        /// cell, so the rows take their height from the table's row styles.
        /// </summary>
        private static void AddRow(TableLayoutPanel t,int row,string title,Control control){
            Label l=Label(title,8,false,Ink); l.Dock=DockStyle.Fill; l.Padding=new Padding(0,0,4,0); t.Controls.Add(l,0,row); control.Dock=DockStyle.Fill; control.Margin=new Padding(4,4,0,5); t.Controls.Add(control,1,row);
        }
        private static TextBox Txt(){ return new TextBox { Font=new Font("Segoe UI",9.3F) }; }
        /// <summary>
        /// Initializer assignments run in order, so DecimalPlaces and Maximum are set before Value
        /// = 0 formats the text. The Minimum of 0 remains.
        /// </summary>
        private static PlainNumberBox Amount(int decimals, decimal max){ return new PlainNumberBox { DecimalPlaces=decimals, Maximum=max, Value=0 }; }
        /// <summary>
        /// DropDownList limits the choice to the listed years, stored as invariant strings from
        /// EditionYear down to FirstSupportedTaxYear. Index 0, the edition year, is selected at
        /// creation.
        /// </summary>
        private static ComboBox YearCombo() {
            ComboBox combo=new ComboBox();
            combo.DropDownStyle=ComboBoxStyle.DropDownList; combo.FlatStyle=FlatStyle.Standard; combo.Font=new Font("Segoe UI",9.5F);
            for (int y=EditionYear; y>=FirstSupportedTaxYear; y--) combo.Items.Add(y.ToString(CultureInfo.InvariantCulture));
            combo.SelectedIndex=0; return combo;
        }
        /// <summary>
        /// A null combo, no selection or text that will not parse gives EditionYear. This lets code
        /// that reads a year before the combos exist still get a usable value.
        /// </summary>
        private static int YearValue(ComboBox combo) {
            int value; return combo==null || !int.TryParse(Convert.ToString(combo.SelectedItem), out value) ? EditionYear : value;
        }
        /// <summary>
        /// The year is clamped first: a value below FirstSupportedTaxYear selects
        /// FirstSupportedTaxYear, and one above EditionYear selects EditionYear. The selection is
        /// changed only when the text differs, so an unchanged year raises no SelectedIndexChanged.
        /// </summary>
        private static void SetYearValue(ComboBox combo, int year) {
            int value=Math.Max(FirstSupportedTaxYear,Math.Min(EditionYear,year)); string text=value.ToString(CultureInfo.InvariantCulture);
            if (combo.SelectedItem==null || !text.Equals(Convert.ToString(combo.SelectedItem), StringComparison.Ordinal)) combo.SelectedItem=text;
        }
        /// <summary>
        /// Dates are shown as yyyy-MM-dd, the same text form that ReadInputs stores in the model.
        /// Dates outside the 1900–2099 range cannot be entered.
        /// </summary>
        private static DateTimePicker DatePicker(){ return new DateTimePicker { Format=DateTimePickerFormat.Custom, CustomFormat="yyyy-MM-dd", ShowUpDown=false, MinDate=new DateTime(1900,1,1), MaxDate=new DateTime(2099,12,31), Font=new Font("Segoe UI",9.3F) }; }
        private void BuildDetails(){
            TableLayoutPanel root=new TableLayoutPanel(); root.Dock=DockStyle.Fill; root.ColumnCount=1; root.RowCount=2; root.RowStyles.Add(new RowStyle(SizeType.Absolute,68)); root.RowStyles.Add(new RowStyle(SizeType.Percent,100)); detailsTab.Controls.Add(root);
            Panel header=new Panel(); header.Dock=DockStyle.Fill; header.BackColor=Color.White; Label title=Label("SALE DETAILS",17,true,Navy); At(title,10,1,900,33); header.Controls.Add(title); Label subtitle=Label("Enter the data for Form 6252, then enter optional seller-financing terms for the payment schedule.",9,false,Muted); At(subtitle,11,35,990,26); header.Controls.Add(subtitle); root.Controls.Add(header,0,0);
            detailsBody = new Panel(); Panel layout=detailsBody; layout.Dock=DockStyle.Fill; layout.AutoScroll=true; layout.BackColor=Color.White; layout.AutoScrollMargin=new Size(0,12); root.Controls.Add(layout,0,1);
            TableLayoutPanel columns=new TableLayoutPanel(); columns.Dock=DockStyle.Top; columns.ColumnCount=2; columns.RowCount=1; columns.AutoSize=true; columns.AutoSizeMode=AutoSizeMode.GrowAndShrink; columns.Padding=new Padding(8,4,8,12); columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50)); layout.Controls.Add(columns);
            TableLayoutPanel left=new TableLayoutPanel(); left.ColumnCount=1; left.RowCount=2; left.AutoSize=true; left.Dock=DockStyle.Fill; left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); left.RowStyles.Add(new RowStyle(SizeType.AutoSize)); left.RowStyles.Add(new RowStyle(SizeType.AutoSize)); left.Padding=new Padding(0,0,9,0);
            TableLayoutPanel right=new TableLayoutPanel(); right.ColumnCount=1; right.RowCount=2; right.AutoSize=true; right.Dock=DockStyle.Fill; right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); right.RowStyles.Add(new RowStyle(SizeType.AutoSize)); right.Padding=new Padding(9,0,0,0);
            columns.Controls.Add(left,0,0); columns.Controls.Add(right,1,0);
            // The property-code list is ordered codes 4, 2, 3, 1. ReadInputs maps by index through
            // the array {"4","2","3","1"} and PopulateInputs maps back, so the three must change
            // together. The related-party box mirrors itself into the Part III combo with
            // `loading` raised, so the combo's own handler does not write back.
            TableLayoutPanel p1=GroupTable("Form identification",8); txtSeller=Txt(); txtTaxpayerId=Txt(); txtProperty=Txt(); cboCode=new ComboBox(); cboCode.DropDownStyle=ComboBoxStyle.DropDownList; cboCode.Items.AddRange(new object[]{"4 - Other installment sale","2 - Individual personal-use property","3 - Farming","1 - Dealer timeshare / residential lot"}); dtAcquired=DatePicker(); dtSold=DatePicker(); chkRelated=new CheckBox(); chkRelated.Text="Related-party sale (Part III)"; chkRelated.ForeColor=Ink; chkRelated.CheckedChanged += delegate { if(!loading) { if(cboRPRelatedSale!=null){ bool ol=loading; loading=true; cboRPRelatedSale.SelectedIndex=chkRelated.Checked?1:0; loading=ol; } UpdatePartIIIVisibility(); RefreshAll(); } }; chkPriceKnown=new CheckBox(); chkPriceKnown.Text="Total sale price known"; chkPriceKnown.ForeColor=Ink;
            AddRow(p1,0,"Return header — Taxpayer name",txtSeller); AddRow(p1,1,"Return header — TIN",txtTaxpayerId); AddRow(p1,2,"Line 1 — Property description",txtProperty); AddRow(p1,3,"Line 1 — Property code",cboCode); AddRow(p1,4,"Line 2a — Date acquired",dtAcquired); AddRow(p1,5,"Line 2b — Date sold",dtSold); AddRow(p1,6,"Line 3 — Related party?",chkRelated); AddRow(p1,7,"Line 4 — Selling price known?",chkPriceKnown);
            left.Controls.Add(SectionPanel("FORM 6252 — HEADER && LINES 1–4",p1),0,0);
            // The rate box allows up to 100 with three decimals, and the months box is whole
            // numbers up to 480. Their limits also bound what PopulateInputs can show through
            // Clamp.
            TableLayoutPanel p3=GroupTable("Financing",4); numDown=Amount(2,999999999M); numApr=Amount(3,100M); numMonths=Amount(0,480); dtDue=DatePicker();
            AddRow(p3,0,"Closing down payment",numDown); AddRow(p3,1,"Annual note interest rate (%)",numApr); AddRow(p3,2,"Number of monthly payments",numMonths); AddRow(p3,3,"First payment due",dtDue);
            left.Controls.Add(SectionPanel("SELLER FINANCING — PAYMENT TERMS",p3),0,1);
            TableLayoutPanel p2=GroupTable("Part I amounts",8); numPrice=Amount(2,999999999M); numDebt=Amount(2,999999999M); numBasis=Amount(2,999999999M); numDepreciation=Amount(2,999999999M); numExpenses=Amount(2,999999999M); numRecapture=Amount(2,999999999M); numExclusion=Amount(2,999999999M); chkComplex=new CheckBox(); chkComplex.Text="Needs professional review"; chkComplex.ForeColor=Ink;
            AddRow(p2,0,"Line 5 — Selling price",numPrice); AddRow(p2,1,"Line 6 — Buyer-assumed debt",numDebt); AddRow(p2,2,"Line 8 — Cost or other basis",numBasis); AddRow(p2,3,"Line 9 — Depreciation",numDepreciation); AddRow(p2,4,"Line 11 — Selling expenses",numExpenses); AddRow(p2,5,"Line 12 — Form 4797 recapture",numRecapture); AddRow(p2,6,"Line 15 — Home exclusion",numExclusion); AddRow(p2,7,"Special transaction?",chkComplex);
            right.Controls.Add(SectionPanel("FORM 6252 PART I — INPUT LINES 5–18",p2),0,0);
            Panel calculated=new Panel(); calculated.Height=160; calculated.Dock=DockStyle.Top;
            Label note=Label("Calculated automatically: Lines 7, 10, 13, 14, 16–19. Financing terms at left generate a payment schedule; they are not IRS Form 6252 fields.",9,false,Muted); At(note,12,5,480,65); calculated.Controls.Add(note);
            Button special=Button("Review special transactions",delegate { ShowSpecialTransactions(); },false); At(special,14,81,242,34); calculated.Controls.Add(special);
            Label special2=Label("Selling-price changes, pledged notes, disposals and repossessions require separate tax workpapers.",8,false,Muted); At(special2,14,119,480,29); calculated.Controls.Add(special2);
            right.Controls.Add(calculated,0,1);
            // Each listed input refreshes when focus leaves it, unless a load is running. Values
            // therefore reach the model and the calculations without a separate apply step.
            foreach (Control c in new Control[]{txtSeller,txtTaxpayerId,txtProperty,cboCode,dtAcquired,dtSold,chkRelated,chkPriceKnown,chkComplex,numDown,numApr,numMonths,dtDue,numPrice,numDebt,numBasis,numDepreciation,numExpenses,numRecapture,numExclusion}) c.Leave += delegate { if(!loading) RefreshAll(); };
        }
        /// <summary>
        /// ReadInputs runs first so that pending edits are kept and invalid entries stop the dialog
        /// before it opens. The four flags are copied to the model only on OK. Checking any of them
        /// also ticks the professional-review box, but clearing them does not untick it.
        /// </summary>
        private void ShowSpecialTransactions() {
            try { ReadInputs(); } catch(Exception ex){ Error("Correct the current inputs",ex); return; }
            using (Form dialog=new Form()) {
            dialog.Text="Special transaction review — 2026 edition"; dialog.StartPosition=FormStartPosition.CenterParent; dialog.FormBorderStyle=FormBorderStyle.FixedDialog; dialog.MaximizeBox=false; dialog.MinimizeBox=false; dialog.ClientSize=new Size(600,325);
            Label heading=Label("Check any circumstances that apply. Unsupported transactions block PDF output until reviewed and resolved.",10,true,Navy); At(heading,16,15,565,55); dialog.Controls.Add(heading);
            CheckBox revised=new CheckBox{Text="Selling price reduced or changed after the sale",Checked=model.revisedSellingPrice};
            CheckBox pledged=new CheckBox{Text="Installment note pledged as collateral",Checked=model.pledgedInstallmentNote};
            CheckBox disposed=new CheckBox{Text="Installment obligation sold, transferred, cancelled or otherwise disposed",Checked=model.noteSoldOrDisposed};
            CheckBox repossessed=new CheckBox{Text="Property repossessed after installment sale",Checked=model.repossessedProperty};
            CheckBox[] checks=new CheckBox[]{revised,pledged,disposed,repossessed};
            for(int i=0;i<checks.Length;i++) { checks[i].AutoSize=false; At(checks[i],20,78+i*39,550,32); dialog.Controls.Add(checks[i]); }
            Button save=Button("Save review flags",delegate{ dialog.DialogResult=DialogResult.OK; },true); At(save,20,260,190,37); dialog.Controls.Add(save);
            Button cancel=Button("Cancel",delegate{ dialog.DialogResult=DialogResult.Cancel; },false); At(cancel,222,260,120,37); dialog.Controls.Add(cancel);
            dialog.AcceptButton=save; dialog.CancelButton=cancel;
            if(dialog.ShowDialog(this)!=DialogResult.OK) return;
            model.revisedSellingPrice=revised.Checked; model.pledgedInstallmentNote=pledged.Checked; model.noteSoldOrDisposed=disposed.Checked; model.repossessedProperty=repossessed.Checked;
            if(revised.Checked || pledged.Checked || disposed.Checked || repossessed.Checked) chkComplex.Checked=true;
            RefreshAll();
            }
        }
        /// <summary>
        /// Wraps content under a 36-pixel blue title bar in an auto-sized table. The content docks
        /// to the top, so its own height sets the section height.
        /// </summary>
        private static TableLayoutPanel SectionPanel(string heading, Control content){
            TableLayoutPanel wrapper=new TableLayoutPanel(); wrapper.Dock=DockStyle.Top; wrapper.AutoSize=true; wrapper.ColumnCount=1; wrapper.RowCount=2; wrapper.Padding=new Padding(0,0,0,14); wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); wrapper.RowStyles.Add(new RowStyle(SizeType.Absolute,36)); wrapper.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Panel topBar=new Panel(); topBar.Dock=DockStyle.Fill; topBar.BackColor=Blue; Label head=Label(heading,10,true,Color.White); head.Dock=DockStyle.Fill; head.Padding=new Padding(12,0,5,0); topBar.Controls.Add(head);
            wrapper.Controls.Add(topBar,0,0); content.Dock=DockStyle.Top; wrapper.Controls.Add(content,0,1); return wrapper;
        }
        /// <summary>
        /// Common grid style. With user row-adding off, rows come only from code. Full-row
        /// selection is what DeletePayment and MarkReceived rely on when they read SelectedRows[0].
        /// </summary>
        private static DataGridView NewGrid(){ return new DataGridView { Dock=DockStyle.Fill, AllowUserToResizeRows=false, AllowUserToAddRows=false, RowHeadersVisible=false, BackgroundColor=Color.White, BorderStyle=BorderStyle.FixedSingle, EnableHeadersVisualStyles=false, ColumnHeadersDefaultCellStyle={BackColor=Navy,ForeColor=Color.White,Font=new Font("Segoe UI",9,FontStyle.Bold)}, DefaultCellStyle={Font=new Font("Segoe UI",9.25F),SelectionBackColor=Color.FromArgb(208,227,249),SelectionForeColor=Ink}, ColumnHeadersHeight=40, RowTemplate={Height=32}, SelectionMode=DataGridViewSelectionMode.FullRowSelect, MultiSelect=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill}; }
        /// <summary>
        /// The ledger grid's column positions are a contract. 0 is the payment date, 1 principal, 2
        /// interest, 3 description, 4 status, 5 received date and 6 type; 7 (total) and 8 (balance)
        /// are computed and read-only. ReadPayments, RefreshPaymentTotals, PopulateInputs and the
        /// add/mark methods all address cells by these indexes.
        /// </summary>
        private void BuildPayments(){
            TableLayoutPanel layout=new TableLayoutPanel(); layout.Dock=DockStyle.Fill; layout.ColumnCount=1; layout.RowCount=2; layout.Margin=Padding.Empty; layout.RowStyles.Add(new RowStyle(SizeType.Absolute,178)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); paymentsTab.Controls.Add(layout);
            Panel top=new Panel(); top.Dock=DockStyle.Fill; top.BackColor=Color.White; layout.Controls.Add(top,0,0); Label t=Label("PAYMENT SCHEDULE  /  RECEIVED && PLANNED",11,true,Navy); At(t,3,0,720,29); top.Controls.Add(t); FlowLayoutPanel tools=new FlowLayoutPanel(); tools.Dock=DockStyle.None; At(tools,0,32,1050,89); tools.WrapContents=true; tools.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            tools.Controls.Add(Button("Add payment",delegate { AddPayment(); },true)); tools.Controls.Add(Button("Delete selected",delegate { DeletePayment(); },false)); tools.Controls.Add(Button("Mark received",delegate { MarkReceived(); },false)); tools.Controls.Add(Button("Extra / balloon / payoff",delegate { AddSpecialPayment(); },false)); tools.Controls.Add(Button("Generate note schedule",delegate { GenerateSchedule(); },false)); tools.Controls.Add(Button("Recalculate future plan",delegate { RecalculateFuturePlan(); },false)); tools.Controls.Add(Button("Import CSV / Excel",delegate { ImportCsv(); },false)); tools.Controls.Add(Button("Export CSV",delegate { ExportCsv(); },false)); top.Controls.Add(tools);
            lblPaymentsSummary=Label("Payments",9,false,Muted); At(lblPaymentsSummary,3,124,1130,23); top.Controls.Add(lblPaymentsSummary); Label hint=Label("Due date and actual receipt date are separate. Mark Received with the date money was received; only received principal affects the tax year.",9,false,Muted); At(hint,3,150,1140,22); top.Controls.Add(hint);
            paymentGrid=NewGrid();
            paymentGrid.Columns.Add("date","Payment date"); paymentGrid.Columns.Add("principal","Principal ($)"); paymentGrid.Columns.Add("interest","Interest ($)"); paymentGrid.Columns.Add("description","Description"); DataGridViewComboBoxColumn status=new DataGridViewComboBoxColumn(); status.Name="status"; status.HeaderText="Status"; status.Items.Add("received"); status.Items.Add("planned"); paymentGrid.Columns.Add(status); paymentGrid.Columns.Add("receivedDate","Received on (actual)"); DataGridViewComboBoxColumn type=new DataGridViewComboBoxColumn(); type.Name="type"; type.HeaderText="Type"; type.Items.AddRange(new object[]{"regular","closing","extra principal","balloon","payoff"}); paymentGrid.Columns.Add(type); paymentGrid.Columns.Add("total","Total paid ($)"); paymentGrid.Columns.Add("balance","Actual note balance ($)"); paymentGrid.Columns[7].ReadOnly=true; paymentGrid.Columns[8].ReadOnly=true; paymentGrid.Columns[3].FillWeight=130;
            // Automatic sizing is switched off and the nine widths are set by index, so the array
            // has to keep one entry per column.
            paymentGrid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.None; int[] w=new int[]{118,108,100,175,105,135,114,115,157}; for(int i=0;i<w.Length;i++) paymentGrid.Columns[i].Width=w[i]; paymentGrid.Columns[7].DefaultCellStyle.BackColor=Pale; paymentGrid.Columns[8].DefaultCellStyle.BackColor=Pale;
            // Grid data errors, such as a combo value not in its list, are suppressed rather than
            // raised. Dirty cells are committed at once so a combo choice counts immediately, and
            // ending an edit refreshes the calculations.
            paymentGrid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e){ e.ThrowException=false; }; paymentGrid.CellEndEdit += delegate { if(!loading) RefreshAll(); }; paymentGrid.CurrentCellDirtyStateChanged += delegate { if(paymentGrid.IsCurrentCellDirty) paymentGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); }; paymentGrid.ColumnHeadersVisible=true; layout.Controls.Add(paymentGrid,0,1); layout.PerformLayout();
        }
        /// <summary>
        /// The worksheet page has a 154-pixel tool area above a 57/43 split. The left side is the
        /// read-only line grid and the right side is the Part III editor.
        /// </summary>
        private void BuildWorksheet(){
            worksheetLayout=new TableLayoutPanel(); worksheetLayout.Dock=DockStyle.Fill; worksheetLayout.Margin=Padding.Empty; worksheetLayout.ColumnCount=1; worksheetLayout.RowCount=2; worksheetLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); worksheetLayout.RowStyles.Add(new RowStyle(SizeType.Absolute,154)); worksheetLayout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); worksheetTab.Controls.Add(worksheetLayout);
            Panel tabSelector=new Panel(); tabSelector.Dock=DockStyle.Fill; worksheetLayout.Controls.Add(tabSelector,0,0);
            Label yearLabel=Label("TAX YEAR",10,true,Ink); At(yearLabel,6,6,103,34); tabSelector.Controls.Add(yearLabel);
            // Order matters in this handler. The editor is read into the previous year's
            // disposition first, then the new year is stored and loaded into the editor, the
            // dashboard combo is synced, and the page is recalculated and refocused.
            numYear=YearCombo(); At(numYear,107,7,115,31); numYear.SelectedIndexChanged+=delegate { if(!loading){ ReadRelatedEditor(); model.selectedTaxYear=YearValue(numYear); PopulateRelatedEditor(YearValue(numYear)); if(dashboardYear!=null && YearValue(dashboardYear)!=YearValue(numYear)) SetYearValue(dashboardYear,YearValue(numYear)); RefreshAll(); FocusFirstWorksheetLine(); } }; tabSelector.Controls.Add(numYear);
            Label l25=Label("Line 25 manually reviewed:",9,false,Ink); At(l25,253,7,203,31); tabSelector.Controls.Add(l25); numLine25=Amount(2,999999999M); At(numLine25,462,7,150,31); tabSelector.Controls.Add(numLine25); Button line25=Button("Apply line 25", delegate { SetLine25(); },false); At(line25,626,7,125,31); tabSelector.Controls.Add(line25);
            Button outPdf=Button("Generate 2026 PDF",delegate { GenerateFormPdf(); },true); At(outPdf,756,7,175,31); tabSelector.Controls.Add(outPdf); lblFormNote=Label("Part I: Lines 5–18  |  Part II: Lines 19–26  |  Part III: Lines 27–37 on the right.",9,false,Muted); At(lblFormNote,6,46,800,26); tabSelector.Controls.Add(lblFormNote);
            Button export=Button("Export annual CSV",delegate { ExportAnnual(); },false); At(export,796,43,169,31); export.Anchor=AnchorStyles.Top|AnchorStyles.Right; tabSelector.Controls.Add(export);
            Label instruction=Label("FORM 6252 — CALCULATIONS BEGIN AT LINE 5",9,true,Blue); At(instruction,6,80,470,22); tabSelector.Controls.Add(instruction);
            txtLineExplanation=Txt(); txtLineExplanation.ReadOnly=true; txtLineExplanation.Multiline=true; txtLineExplanation.BackColor=Pale; txtLineExplanation.BorderStyle=BorderStyle.FixedSingle; At(txtLineExplanation,6,103,1060,42); txtLineExplanation.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; tabSelector.Controls.Add(txtLineExplanation);

            TableLayoutPanel worksheetColumns=new TableLayoutPanel(); worksheetColumns.Dock=DockStyle.Fill; worksheetColumns.ColumnCount=2; worksheetColumns.RowCount=1; worksheetColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,57)); worksheetColumns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,43)); worksheetColumns.RowStyles.Add(new RowStyle(SizeType.Percent,100)); worksheetLayout.Controls.Add(worksheetColumns,0,1);
            worksheetGrid=NewGrid(); worksheetGrid.ReadOnly=true; worksheetGrid.SelectionMode=DataGridViewSelectionMode.CellSelect; worksheetGrid.Dock=DockStyle.Fill; worksheetGrid.Margin=new Padding(2,0,8,0); worksheetGrid.Columns.Add("line","Line"); worksheetGrid.Columns.Add("desc","Form 6252 calculation line"); worksheetGrid.Columns.Add("amt","Amount / answer"); worksheetGrid.Columns.Add("origin","Entry method");
            // The grid is read-only cell selection. Selecting a cell updates the explanation box
            // unless RefreshWorksheet is rebuilding rows under `loading`.
            worksheetGrid.Columns[0].FillWeight=12; worksheetGrid.Columns[1].FillWeight=115; worksheetGrid.Columns[2].FillWeight=35; worksheetGrid.Columns[3].FillWeight=26; worksheetGrid.Columns[0].MinimumWidth=48; worksheetGrid.Columns[2].MinimumWidth=110; worksheetGrid.Columns[3].MinimumWidth=98; worksheetGrid.Columns[2].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight; worksheetGrid.SelectionChanged += delegate { if(!loading && txtLineExplanation!=null) UpdateLineExplanation(); };
            worksheetColumns.Controls.Add(worksheetGrid,0,0);
            BuildRelatedPartyEditor(worksheetColumns);
            UpdatePartIIIVisibility();
        }
        /// <summary>
        /// Builds one editor row with a fixed 160-pixel label column and the editor filling the
        /// rest, with the vertical margins set so the editor sits centred in a 39-pixel row.
        /// </summary>
        private static Control EditorCell(string title,Control editor){
            TableLayoutPanel row=new TableLayoutPanel();
            row.Dock=DockStyle.Fill;
            row.ColumnCount=2;
            row.RowCount=1;
            row.Margin=new Padding(5,0,7,0);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,160));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));

            Label label=Label(title,8,false,Ink);
            label.Dock=DockStyle.Fill;
            row.Controls.Add(label,0,0);

            editor.Dock=DockStyle.Fill;
            editor.Margin=new Padding(0,5,0,5);
            row.Controls.Add(editor,1,0);

            return row;
        }
        /// <summary>
        /// Builds the Part III side panel as a 14-row table inside a scrolling panel. Row 0 is the
        /// title and row 1 the notice, rows 2–10 are nine editor rows, row 11 holds the
        /// explanation, row 12 the review checkbox and row 13 a note. The 14 row styles must stay
        /// in step with these positions.
        /// </summary>
        private void BuildRelatedPartyEditor(TableLayoutPanel columns){
            relatedPartyEditor=new Panel();
            relatedPartyEditor.Dock=DockStyle.Fill;
            relatedPartyEditor.Margin=new Padding(4,0,1,0);
            relatedPartyEditor.BackColor=Pale;
            relatedPartyEditor.BorderStyle=BorderStyle.FixedSingle;
            relatedPartyEditor.AutoScroll=true;
            columns.Controls.Add(relatedPartyEditor,1,0);

            TableLayoutPanel p=new TableLayoutPanel();
            p.Dock=DockStyle.Top;
            p.AutoSize=true;
            p.AutoSizeMode=AutoSizeMode.GrowAndShrink;
            p.ColumnCount=1;
            p.RowCount=14;
            p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute,39));
            for(int i=0;i<9;i++) p.RowStyles.Add(new RowStyle(SizeType.Absolute,39));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute,77));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute,50));
            p.RowStyles.Add(new RowStyle(SizeType.Absolute,44));
            relatedPartyEditor.Controls.Add(p);

            lblRelatedEditorTitle=Label("PART III  |  RELATED PARTY — LINES 27–37",10,true,Navy);
            lblRelatedEditorTitle.Dock=DockStyle.Fill;
            lblRelatedEditorTitle.Padding=new Padding(9,0,0,0);
            p.Controls.Add(lblRelatedEditorTitle,0,0);
            lblRelatedNotice=Label("Always visible; only reported for applicable related-party sales.",8,false,Muted);
            lblRelatedNotice.Dock=DockStyle.Fill; lblRelatedNotice.Padding=new Padding(9,0,3,0); p.Controls.Add(lblRelatedNotice,0,1);
            cboRPRelatedSale=new ComboBox();
            cboRPRelatedSale.DropDownStyle=ComboBoxStyle.DropDownList;
            cboRPRelatedSale.Items.AddRange(new object[]{"No — unrelated sale","Yes — related-party sale"});
            cboRPRelatedSale.SelectedIndex=0;
            // Forwards the choice to the related-party checkbox, whose handler sets this combo
            // back under `loading` and refreshes. That keeps the two controls in agreement without
            // a loop.
            cboRPRelatedSale.SelectedIndexChanged+=delegate{
                if(loading || chkRelated==null) return;
                chkRelated.Checked=cboRPRelatedSale.SelectedIndex==1;
            };
            // The Part III amounts are plain text boxes rather than PlainNumberBox, so they are
            // parsed on read by ParsePartIIIAmount and start at "0.00".
            txtRPName=Txt(); txtRPAddress=Txt(); txtRPTin=Txt(); txtRPDate=Txt(); txtRPAmount=Txt(); txtRPLine36=Txt(); txtRPExplanation=Txt(); txtRPAmount.Text="0.00"; txtRPLine36.Text="0.00";
            // Toggling the resale box enables or disables the fields that depend on it right away.
            // It does not recalculate until focus leaves the box.
            chkRPSecond=new CheckBox(); chkRPSecond.Text="Yes — resale this year"; chkRPSecond.ForeColor=Ink; chkRPSecond.CheckedChanged+=delegate { if(!loading) UpdateRelatedInputEnabled(); };
            cboRPException=new ComboBox(); cboRPException.DropDownStyle=ComboBoxStyle.DropDownList;
            // Index 0 means no exception, and indexes 1–5 map to codes a–e in ReadRelatedEditor
            // and PopulateRelatedEditor, so this item order must not change.
            cboRPException.Items.AddRange(new object[]{"None — calculate Lines 30–37","29a — more than 2 years","29b — issuer stock exchange","29c — involuntary conversion","29d — death of seller or buyer","29e — no tax avoidance purpose"});
            cboRPException.SelectedIndex=0;
            chkRelatedDepreciableReviewed=new CheckBox(); chkRelatedDepreciableReviewed.Text="Section 453(g) eligibility reviewed (depreciable property only)"; chkRelatedDepreciableReviewed.ForeColor=Ink; chkRelatedDepreciableReviewed.AutoSize=false;
            p.Controls.Add(EditorCell("Line 3 — Related buyer?",cboRPRelatedSale),0,2);
            p.Controls.Add(EditorCell("Line 27 — Related name",txtRPName),0,3);
            p.Controls.Add(EditorCell("Line 27 — Address",txtRPAddress),0,4);
            p.Controls.Add(EditorCell("Line 27 — TIN",txtRPTin),0,5);
            p.Controls.Add(EditorCell("Line 28 — Resale?",chkRPSecond),0,6);
            p.Controls.Add(EditorCell("Resale date (yyyy-MM-dd)",txtRPDate),0,7);
            p.Controls.Add(EditorCell("Line 30 — Cumulative price",txtRPAmount),0,8);
            p.Controls.Add(EditorCell("Line 29 — Exception",cboRPException),0,9);
            p.Controls.Add(EditorCell("Line 36 — Ordinary recapture",txtRPLine36),0,10);
            TableLayoutPanel explanationRow=new TableLayoutPanel();
            explanationRow.ColumnCount=1;
            explanationRow.RowCount=2;
            explanationRow.Dock=DockStyle.Fill;
            explanationRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
            explanationRow.RowStyles.Add(new RowStyle(SizeType.Absolute,21));
            explanationRow.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            Label explanationLabel=Label("Line 29e — Explanation / documentation:",8,false,Ink);
            explanationLabel.Dock=DockStyle.Fill;
            explanationLabel.Padding=new Padding(8,0,0,0);
            explanationRow.Controls.Add(explanationLabel,0,0);
            txtRPExplanation.Multiline=true;
            txtRPExplanation.ScrollBars=ScrollBars.Vertical;
            txtRPExplanation.Dock=DockStyle.Fill;
            txtRPExplanation.Margin=new Padding(8,0,8,3);
            explanationRow.Controls.Add(txtRPExplanation,0,1);
            p.Controls.Add(explanationRow,0,11);
            chkRelatedDepreciableReviewed.Dock=DockStyle.Fill;
            chkRelatedDepreciableReviewed.Margin=new Padding(8,4,8,4);
            p.Controls.Add(chkRelatedDepreciableReviewed,0,12);
            Label calc=Label("Auto-calculated in the worksheet: Lines 31–35 and 37.",8,false,Blue);
            calc.Dock=DockStyle.Fill;
            calc.Padding=new Padding(8,0,0,0);
            p.Controls.Add(calc,0,13);
            foreach(Control control in new Control[]{txtRPName,txtRPAddress,txtRPTin,txtRPDate,txtRPAmount,txtRPLine36,txtRPExplanation,chkRPSecond,cboRPException,chkRelatedDepreciableReviewed}) control.Leave+=delegate{ if(!loading) RefreshAll(); };
            UpdateRelatedInputEnabled();
        }
        /// <summary>
        /// Blank text counts as zero. Any other text must pass TryParseAmount, otherwise the method
        /// throws InvalidOperationException naming the line. RefreshAll shows that message as an
        /// "INPUT:" item, and the other callers show it in an error dialog.
        /// </summary>
        private static decimal ParsePartIIIAmount(TextBox field,string label){
            decimal value; string text=field.Text.Trim(); if(text=="") return 0m;
            if(PlainNumberBox.TryParseAmount(text,out value)) return value;
            throw new InvalidOperationException("Part III "+label+": please enter a valid dollar amount.");
        }
        /// <summary>
        /// Copies the Part III editor into the model. Party name, address, TIN and the review flag
        /// are stored once per sale, while the resale fields go into the disposition for
        /// relatedEditingYear. Unlike the read-only lookups elsewhere, which pass false and check
        /// for null, this lookup passes true.
        /// </summary>
        private void ReadRelatedEditor(){
            if(loading || txtRPName==null || model==null) return;
            model.relatedPartyName=txtRPName.Text.Trim();
            model.relatedPartyAddress=txtRPAddress.Text.Trim();
            model.relatedPartyTin=txtRPTin.Text.Trim();
            model.relatedDepreciableReviewed=chkRelatedDepreciableReviewed.Checked;
            RelatedPartyDisposition d=TaxCalculator.FindRelatedDisposition(model,relatedEditingYear,true);
            d.secondDisposition=chkRPSecond.Checked;
            d.disposalDate=txtRPDate.Text.Trim();
            // A bad amount throws only after the party and earlier disposition fields have been
            // written, so the model can hold a partial update until the text is corrected.
            d.cumulativeAmountRealized=ParsePartIIIAmount(txtRPAmount,"line 30");
            d.line36Ordinary=ParsePartIIIAmount(txtRPLine36,"line 36");
            int exception=cboRPException.SelectedIndex;
            // The combo index becomes a letter. For example, index 3 gives "abcde"[2] = "c", and
            // index 0 gives an empty code.
            d.exceptionCode=exception<=0?"":"abcde"[exception-1].ToString();
            d.explanation=txtRPExplanation.Text.Trim();
        }
        /// <summary>
        /// Loads the Part III editor for a year and records that year in relatedEditingYear. The
        /// caller's `loading` value is saved and put back rather than cleared, so a call from
        /// inside PopulateInputs leaves that method's guard in place.
        /// </summary>
        private void PopulateRelatedEditor(int year){
            if(txtRPName==null || model==null) return;
            bool oldLoading=loading; loading=true; relatedEditingYear=year;
            txtRPName.Text=model.relatedPartyName??""; txtRPAddress.Text=model.relatedPartyAddress??""; txtRPTin.Text=model.relatedPartyTin??"";
            chkRelatedDepreciableReviewed.Checked=model.relatedDepreciableReviewed;
            RelatedPartyDisposition d=TaxCalculator.FindRelatedDisposition(model,year,false);
            chkRPSecond.Checked=d!=null && d.secondDisposition;
            txtRPDate.Text=d==null?"":(d.disposalDate??"");
            // Amounts are written with the invariant culture as "0.00". TryParseAmount accepts
            // them through its invariant fallback even under a comma-decimal culture.
            txtRPAmount.Text=d==null?"0.00":d.cumulativeAmountRealized.ToString("0.00",CultureInfo.InvariantCulture);
            txtRPLine36.Text=d==null?"0.00":d.line36Ordinary.ToString("0.00",CultureInfo.InvariantCulture);
            txtRPExplanation.Text=d==null?"":(d.explanation??"");
            string code=d==null?"":(d.exceptionCode??"").ToLowerInvariant();
            // The length check is needed because "abcde".IndexOf("") returns 0. Without it, an
            // empty code would select 29a. For example, "c" gives 2 and selects index 3, while ""
            // or any text of more than one character selects "None".
            int exception="abcde".IndexOf(code,StringComparison.Ordinal);
            cboRPException.SelectedIndex=exception<0 || code.Length!=1?0:exception+1;
            if(lblRelatedEditorTitle!=null) lblRelatedEditorTitle.Text="PART III  |  LINES 27–37  |  TAX YEAR "+year;
            if(cboRPRelatedSale!=null) cboRPRelatedSale.SelectedIndex=model.relatedParty?1:0;
            UpdateRelatedInputEnabled();
            loading=oldLoading;
            UpdatePartIIIVisibility();
        }
        private void UpdateRelatedInputEnabled(){
            if(txtRPDate==null || chkRPSecond==null) return;
            bool second=chkRPSecond.Checked;
            foreach(Control c in new Control[]{txtRPDate,txtRPAmount,txtRPLine36,cboRPException,txtRPExplanation}) c.Enabled=second;
        }
        /// <summary>
        /// The editor stays visible in every case, and only the notice text changes to say whether
        /// Part III will be reported.
        /// </summary>
        private void UpdatePartIIIVisibility(){
            if(relatedPartyEditor==null) return;
            relatedPartyEditor.Visible=true;
            bool related=chkRelated!=null && chkRelated.Checked;
            if(lblRelatedNotice!=null) lblRelatedNotice.Text=related?"Related-party sale selected. Complete required Part III details.":"Unrelated sale: Part III will be excluded from the filed PDF.";
        }
        /// <summary>
        /// The header panel and grid both dock. Bringing the panel and then the grid to the front
        /// makes the grid dock last and fill below the panel. Column names are the headers with
        /// spaces removed.
        /// </summary>
        private void BuildAnnual(){
            Panel p=new Panel(); p.Dock=DockStyle.Top; p.Height=72; annualTab.Controls.Add(p); Label h=Label("YEAR-BY-YEAR INSTALLMENT SALE REPORT",12,true,Navy); At(h,5,2,880,33); p.Controls.Add(h); Label s=Label("Received principal and interest are tracked separately from Planned amounts. Double-click a year to inspect its form lines.",9,false,Muted); At(s,5,37,790,24); p.Controls.Add(s); Button ex=Button("Export annual CSV",delegate { ExportAnnual(); },false); At(ex,814,35,185,31); ex.Anchor=AnchorStyles.Top|AnchorStyles.Right; p.Controls.Add(ex);
            annualGrid=NewGrid(); annualGrid.ReadOnly=true; annualGrid.SelectionMode=DataGridViewSelectionMode.FullRowSelect; string[] cols={"Year","Principal received","Principal planned","Interest received","Deemed payment","Line 24 gain","Status"}; foreach(string c in cols) annualGrid.Columns.Add(c.Replace(" ",""),c); annualGrid.Columns[6].FillWeight=85; annualTab.Controls.Add(annualGrid); p.BringToFront(); annualGrid.BringToFront();
            // Cell 0 holds the year as an int. Setting numYear runs its change handler, which
            // saves the Part III editor and recalculates, before the worksheet page is shown.
            annualGrid.CellDoubleClick += delegate(object sender,DataGridViewCellEventArgs e){ if(e.RowIndex>=0){ SetYearValue(numYear,Convert.ToInt32(annualGrid.Rows[e.RowIndex].Cells[0].Value)); tabs.SelectedTab=worksheetTab; } };
        }
        /// <summary>
        /// The portfolio page is a toolbar above a read-only grid with one row per sale in
        /// `portfolioSales`, filled by RefreshPortfolio. Double-clicking a row switches to that
        /// sale.
        /// </summary>
        private void BuildProjects(){
            TableLayoutPanel layout=new TableLayoutPanel(); layout.Dock=DockStyle.Fill; layout.ColumnCount=1; layout.RowCount=2; layout.RowStyles.Add(new RowStyle(SizeType.Absolute,132)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); projectsTab.Controls.Add(layout);
            Panel top=new Panel(); top.Dock=DockStyle.Fill; top.BackColor=Color.White; Label h=Label("MANAGE SALES — OPEN OR SWITCH PROPERTIES",13,true,Navy); At(h,7,8,880,35); top.Controls.Add(h);
            FlowLayoutPanel tools=new FlowLayoutPanel(); At(tools,3,49,1130,42); tools.WrapContents=false; tools.Controls.Add(Button("New sale",delegate { NewBlank(); },true)); tools.Controls.Add(Button("Switch selected",delegate { SwitchSale(); },false)); tools.Controls.Add(Button("Delete selected",delegate { DeleteSale(); },false)); tools.Controls.Add(Button("Open portfolio file",delegate { OpenProject(); },false)); tools.Controls.Add(Button("Save portfolio",delegate { SaveProject(); },false)); top.Controls.Add(tools);
            Label hint=Label("Double-click a sale to open it. The list contains all sales in the current portfolio. Use Open portfolio file to load another saved collection.",9,false,Muted); At(hint,8,97,1080,26); top.Controls.Add(hint); layout.Controls.Add(top,0,0);
            portfolioGrid=NewGrid(); portfolioGrid.ReadOnly=true; portfolioGrid.Columns.Add("seller","Taxpayer / client"); portfolioGrid.Columns.Add("property","Sale / property"); portfolioGrid.Columns.Add("sold","Sale date"); portfolioGrid.Columns.Add("price","Selling price"); portfolioGrid.Columns.Add("year","Selected tax year"); portfolioGrid.Columns.Add("active","Current"); portfolioGrid.Columns[1].FillWeight=150; portfolioGrid.Columns[3].DefaultCellStyle.Alignment=DataGridViewContentAlignment.MiddleRight; portfolioGrid.CellDoubleClick+=delegate(object s,DataGridViewCellEventArgs e){ if(e.RowIndex>=0) SwitchSale(); }; layout.Controls.Add(portfolioGrid,0,1);
        }
        /// <summary>
        /// Reads the current inputs first so the active sale's row shows what was just typed.
        /// Invalid input keeps the user on the current page with an error. A current cell is set
        /// when none exists so the switch and delete buttons have a row to act on.
        /// </summary>
        private void ShowSaleManager(){
            try { ReadInputs(); RefreshPortfolio(); tabs.SelectedTab=projectsTab; UpdateNavigation(); if(portfolioGrid!=null && portfolioGrid.Rows.Count>0 && portfolioGrid.CurrentCell==null) portfolioGrid.CurrentCell=portfolioGrid.Rows[0].Cells[0]; } catch(Exception ex){ Error("Please correct sale/payment inputs before changing sales",ex); }
        }
        /// <summary>
        /// Rebuilds all rows in list order and marks the active sale by reference, both in the
        /// "Current" column and with a pale row. The previous row index is selected again only when
        /// the grid is visible and tall enough, because setting CurrentCell otherwise throws.
        /// </summary>
        private void RefreshPortfolio() {
            if (portfolioGrid==null || portfolioSales==null) return;
            int previous=portfolioGrid.CurrentRow==null?-1:portfolioGrid.CurrentRow.Index;
            portfolioGrid.Rows.Clear();
            for (int i=0;i<portfolioSales.Count;i++) {
                SaleProject item=portfolioSales[i];
                // A sale without a stored tax year shows the edition year text in the year column.
                int row=portfolioGrid.Rows.Add(new object[]{item.seller,item.property,item.sold,TaxCalculator.Money(item.salePrice),item.selectedTaxYear>0?item.selectedTaxYear.ToString():"2026",object.ReferenceEquals(model,item)?"ACTIVE":""});
                if(object.ReferenceEquals(model,item)) portfolioGrid.Rows[row].DefaultCellStyle.BackColor=Pale;
            }
            if(tabs!=null && tabs.SelectedTab==projectsTab && portfolioGrid.Visible && portfolioGrid.ClientSize.Height>portfolioGrid.ColumnHeadersHeight+portfolioGrid.RowTemplate.Height && previous>=0 && previous<portfolioGrid.Rows.Count){
                try { portfolioGrid.CurrentCell=portfolioGrid.Rows[previous].Cells[0]; } catch(InvalidOperationException) {}
            }
        }
        /// <summary>
        /// The outgoing sale's inputs are read into its own model before `model` is replaced.
        /// PopulateInputs then fills the controls from the new sale before RefreshAll reads them
        /// back.
        /// </summary>
        private void SwitchSale() {
            try {
                if (portfolioGrid==null || portfolioGrid.CurrentRow==null) return;
                int row=portfolioGrid.CurrentRow.Index;
                if (row<0 || row>=portfolioSales.Count) return;
                ReadInputs(); model=portfolioSales[row]; PopulateInputs(); RefreshAll(); tabs.SelectedTab=dashboardTab;
            } catch(Exception ex){ Error("Unable to switch sale",ex); }
        }
        /// <summary>
        /// The last remaining sale cannot be removed, because the window needs an active model. If
        /// the active sale was deleted, the sale now at the same index becomes active, or the last
        /// one. For example, deleting index 2 of three sales gives min(2, 1) = 1.
        /// </summary>
        private void DeleteSale() {
            if (portfolioGrid==null || portfolioGrid.CurrentRow==null) return;
            int row=portfolioGrid.CurrentRow.Index; if(row<0 || row>=portfolioSales.Count) return;
            if (portfolioSales.Count==1) { MessageBox.Show("At least one sale is required. Use New Sale to start another."); return; }
            if (MessageBox.Show(this,"Remove this sale from the open portfolio? This cannot be undone without reopening a previously saved copy.","Remove sale",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
            portfolioSales.RemoveAt(row);
            if (!portfolioSales.Contains(model)) model=portfolioSales[Math.Min(row,portfolioSales.Count-1)];
            PopulateInputs(); RefreshAll();
        }
        /// <summary>
        /// Fills the computed total and balance columns. The balance starts at max(0, price −
        /// assumed debt − down payment) and drops by the principal of each received, non-closing
        /// row in grid order. For example, 300,000 − 0 − 60,000 = 240,000, and received rows of
        /// 1,000 and 1,200 show 239,000 and 237,800. Planned rows repeat the balance unchanged.
        /// </summary>
        private void RefreshPaymentTotals(){
            if(paymentGrid==null || model==null) return; decimal running=0M; decimal baseLimit=Math.Max(0M,model.salePrice-model.assumedDebt-model.downPayment);
            // Closing rows, matched by type or by the "Closing down payment" description, are left
            // out of the running total because the down payment is already subtracted in
            // baseLimit. A row whose amount will not parse shows "CHECK INPUT" instead of stopping
            // the loop.
            foreach(DataGridViewRow r in paymentGrid.Rows){ if(r.IsNewRow) continue; try { decimal p=DecimalCell(r.Cells[1].Value), i=DecimalCell(r.Cells[2].Value); r.Cells[7].Value=(p+i).ToString("N2",CultureInfo.CurrentCulture); bool received=string.Equals(Convert.ToString(r.Cells[4].Value),"received",StringComparison.OrdinalIgnoreCase); string type=Convert.ToString(r.Cells[6].Value)??"regular"; bool closing=type=="closing" || string.Equals(Convert.ToString(r.Cells[3].Value),"Closing down payment",StringComparison.OrdinalIgnoreCase); if(received && !closing) running += p; r.Cells[8].Value=Math.Max(0M,baseLimit-running).ToString("N2",CultureInfo.CurrentCulture); if(p<0M || i<0M) r.ErrorText="Negative payment amounts are not allowed."; else r.ErrorText=""; } catch(Exception){ r.Cells[7].Value="CHECK INPUT"; r.Cells[8].Value=""; } }
        }
        /// <summary>
        /// Keeps a stored value inside the box's range so the Value setter does not throw during
        /// PopulateInputs. For example, a stored rate of 150 shows as 100.
        /// </summary>
        private static decimal Clamp(PlainNumberBox control,decimal val){ return Math.Min(control.Maximum,Math.Max(control.Minimum,val)); }
        private static decimal SafeValue(PlainNumberBox n){ return n.Value; }
        private static decimal AmountFor(PlainNumberBox n, string label) { try { return n.Value; } catch(Exception e) { throw new FormatException(label + ": " + e.Message); } }
        /// <summary>
        /// Copies every control into `model`. While `loading` is set it does nothing, so a
        /// half-populated form is not read back. Amounts are read in order, and the first bad one
        /// throws with fields before it already updated. The related-party editor, the tax year and
        /// then the ledger are read last.
        /// </summary>
        private void ReadInputs(){
            if(loading) return; model.seller=txtSeller.Text.Trim(); model.taxpayerId=txtTaxpayerId.Text.Trim(); model.property=txtProperty.Text.Trim(); string[] codes=new[]{"4","2","3","1"}; model.propertyCode=cboCode.SelectedIndex>=0?codes[cboCode.SelectedIndex]:"4"; model.acquired=dtAcquired.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture); model.sold=dtSold.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
            model.salePrice=AmountFor(numPrice,"Line 5 selling price"); model.assumedDebt=AmountFor(numDebt,"Line 6 buyer-assumed debt"); model.basis=AmountFor(numBasis,"Line 8 cost basis"); model.depreciation=AmountFor(numDepreciation,"Line 9 depreciation"); model.expenses=AmountFor(numExpenses,"Line 11 selling expenses"); model.recapture=AmountFor(numRecapture,"Line 12 Form 4797 recapture"); model.exclusion=AmountFor(numExclusion,"Line 15 home exclusion"); model.downPayment=AmountFor(numDown,"Closing down payment"); model.noteApr=AmountFor(numApr,"Note interest rate"); model.termMonths=Convert.ToInt32(numMonths.Value); model.firstDue=dtDue.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
            model.relatedParty=chkRelated.Checked; model.priceKnown=chkPriceKnown.Checked; model.complexSale=chkComplex.Checked;
            ReadRelatedEditor();
            model.selectedTaxYear=YearValue(numYear);
            ReadPayments();
        }
        /// <summary>
        /// Empty cells count as zero. Cells may hold decimal objects from Rows.Add or typed
        /// strings, and both go through Convert.ToString and then TryParseAmount. Unparsable text
        /// throws with the offending value.
        /// </summary>
        private static decimal DecimalCell(object value){ if(value==null || string.IsNullOrWhiteSpace(Convert.ToString(value))) return 0M; decimal parsed; if(PlainNumberBox.TryParseAmount(Convert.ToString(value),out parsed)) return parsed; throw new Exception("Payment amount must be a valid number: "+Convert.ToString(value)); }
        /// <summary>
        /// EndEdit commits a cell still being edited before rows are read. The new list is assigned
        /// only after every row passes, so a row without "received" or "planned" status throws with
        /// its 1-based number and leaves the previous ledger in the model.
        /// </summary>
        private void ReadPayments(){ paymentGrid.EndEdit(); List<PaymentRecord> payments=new List<PaymentRecord>(); foreach(DataGridViewRow r in paymentGrid.Rows){ if(r.IsNewRow)continue; PaymentRecord item=new PaymentRecord(); item.date=Convert.ToString(r.Cells[0].Value)??""; item.principal=DecimalCell(r.Cells[1].Value); item.interest=DecimalCell(r.Cells[2].Value); item.description=Convert.ToString(r.Cells[3].Value)??""; item.status=(Convert.ToString(r.Cells[4].Value)??"").Trim().ToLowerInvariant(); item.receivedDate=(Convert.ToString(r.Cells[5].Value)??"").Trim(); item.type=(Convert.ToString(r.Cells[6].Value)??"regular").Trim().ToLowerInvariant(); if(item.status!="received" && item.status!="planned") throw new Exception("Payment row "+(r.Index+1)+": select Planned or Received before calculating."); payments.Add(item); } model.payments=payments; }
        /// <summary>
        /// Fills every control from `model` under the `loading` guard. Code mapping, dates and
        /// amounts go first, then the ledger rows, the tax years and the Part III editor. Dates
        /// that will not parse fall back to fixed defaults, and the due date falls back to one
        /// month after the sale.
        /// </summary>
        private void PopulateInputs(){
            loading=true; txtSeller.Text=model.seller??""; txtTaxpayerId.Text=model.taxpayerId??""; txtProperty.Text=model.property??""; cboCode.SelectedIndex=model.propertyCode=="2"?1:model.propertyCode=="3"?2:model.propertyCode=="1"?3:0;
            try{dtAcquired.Value=TaxCalculator.Date(model.acquired);}catch{dtAcquired.Value=new DateTime(2020,1,1);} try{dtSold.Value=TaxCalculator.Date(model.sold);}catch{dtSold.Value=new DateTime(EditionYear,1,15);} try{dtDue.Value=TaxCalculator.Date(model.firstDue);}catch{dtDue.Value=dtSold.Value.AddMonths(1);}
            numPrice.Value=Clamp(numPrice,model.salePrice);numDebt.Value=Clamp(numDebt,model.assumedDebt);numBasis.Value=Clamp(numBasis,model.basis);numDepreciation.Value=Clamp(numDepreciation,model.depreciation);numExpenses.Value=Clamp(numExpenses,model.expenses);numRecapture.Value=Clamp(numRecapture,model.recapture);numExclusion.Value=Clamp(numExclusion,model.exclusion);numDown.Value=Clamp(numDown,model.downPayment);numApr.Value=Clamp(numApr,model.noteApr);numMonths.Value=Clamp(numMonths,model.termMonths);
            // Any status other than "planned" is displayed as "received", and the total and
            // balance cells start empty until RefreshPaymentTotals fills them.
            chkRelated.Checked=model.relatedParty;chkPriceKnown.Checked=model.priceKnown;chkComplex.Checked=model.complexSale;paymentGrid.Rows.Clear(); if(model.payments!=null) foreach(PaymentRecord p in model.payments) paymentGrid.Rows.Add(new object[]{p.date,p.principal,p.interest,p.description,p.status=="planned"?"planned":"received",p.receivedDate??"",p.type??"regular","",""}); RefreshPaymentTotals();
            // A stored tax year of 0 falls back to the later of the sale year and EditionYear,
            // then is clamped. For example, a sale before EditionYear opens at EditionYear. An
            // unreadable sale date selects EditionYear in both combos.
            int saleYear,effectiveYear; try { saleYear=TaxCalculator.Date(model.sold).Year; effectiveYear=model.selectedTaxYear>0?model.selectedTaxYear:Math.Max(saleYear,EditionYear); SetYearValue(numYear,effectiveYear); if(dashboardYear!=null) SetYearValue(dashboardYear,YearValue(numYear)); } catch { SetYearValue(numYear,EditionYear); if(dashboardYear!=null) SetYearValue(dashboardYear,EditionYear); } PopulateRelatedEditor(YearValue(numYear));
            UpdatePartIIIVisibility();
            loading=false;
        }
        /// <summary>
        /// ReadInputs runs before the calculation, so every caller that needs figures also commits
        /// the controls to the model. Input errors propagate to the caller.
        /// </summary>
        private AnnualResult CurrentResult(){ ReadInputs(); return TaxCalculator.Calculate(model,YearValue(numYear)); }
        /// <summary>
        /// The central redraw. It reads the inputs, calculates the selected year, then updates the
        /// dashboard, warnings, payment totals, worksheet, annual grid and portfolio grid. It is
        /// skipped during a load and before the controls exist. An input error replaces the
        /// warnings with a single "INPUT:" line and leaves the other figures as they were.
        /// </summary>
        private void RefreshAll(){
            // The dashboard combo is synced with `loading` raised, so its handler does not push
            // the year back into numYear.
            if(loading || paymentGrid==null || numYear==null) return; try{ AnnualResult r=CurrentResult(); lblTitle.Text="Form 6252 Manager"; lblCurrentSale.Text=string.IsNullOrWhiteSpace(model.property)?"Unnamed installment sale":model.property; lblCurrentYear.Text="Tax year"; if(dashboardYear!=null && YearValue(dashboardYear)!=YearValue(numYear)){ bool ol=loading; loading=true; SetYearValue(dashboardYear,YearValue(numYear)); loading=ol; } lblSale.Text=TaxCalculator.Money(r.Lines[5]); lblProfit.Text=TaxCalculator.Money(r.Lines[16]);lblRatio.Text=r.Ratio.ToString("P3");lblYearGain.Text=TaxCalculator.Money(r.Lines[24]);lblReceived.Text="Received principal: "+TaxCalculator.Money(r.PrincipalReceived);lblInterest.Text="Received interest: "+TaxCalculator.Money(r.InterestReceived);lblPlanned.Text="Planned principal: "+TaxCalculator.Money(r.PrincipalPlanned);
                // Status headline: a valid result shows its review count, or "Standard checks
                // passed" when there are none, and an invalid result shows the number of blocking
                // errors.
                lstWarnings.Items.Clear(); lblStatus.Text=r.Valid?(r.Warnings.Count>0?r.Warnings.Count+" review item(s)":"Standard checks passed"):r.Errors.Count+" blocking issue(s)";
                foreach(string e in r.Errors) lstWarnings.Items.Add("STOP: "+e); foreach(string w in r.Warnings) lstWarnings.Items.Add("Review: "+w);
                if(lstWarnings.Items.Count==0) lstWarnings.Items.Add("Standard calculation checks passed. Final tax return review is still required.");
                RefreshPaymentTotals();
                lblPaymentsSummary.Text="Total entries: "+model.payments.Count+"    |    Received principal in "+r.Year+": "+TaxCalculator.Money(r.PrincipalReceived)+"    |    Received interest in "+r.Year+": "+TaxCalculator.Money(r.InterestReceived);

                // A sale with no price, seller, property or payments counts as new and untouched.
                // Its messages are replaced with a start prompt so an empty form does not list
                // validation errors.
                bool emptyProject=model.salePrice==0M && string.IsNullOrWhiteSpace(model.seller) && string.IsNullOrWhiteSpace(model.property) && model.payments.Count==0;
                if (emptyProject) { lblCurrentSale.Text="New sale — enter details to begin"; lblStatus.Text="READY FOR A NEW SALE"; lstWarnings.Items.Clear(); lstWarnings.Items.Add("Start on Sale Details. Load Example is optional and never loads automatically."); }
                // Worksheet, annual and portfolio refreshes can hit grids that are not ready. Those
                // failures are ignored so the dashboard figures still update.
                try { RefreshWorksheet(r); } catch(InvalidOperationException) {}
                try { RefreshAnnual(); } catch(InvalidOperationException) {}
                try { RefreshPortfolio(); } catch(InvalidOperationException) {}
            }catch(Exception e){ lblStatus.Text="CHECK THE ENTERED AMOUNTS"; lstWarnings.Items.Clear(); lstWarnings.Items.Add("INPUT: "+e.Message); }
        }
        private void RefreshWorksheet(AnnualResult r){
            loading=true;
            try {
            worksheetGrid.Rows.Clear();
            int hp=worksheetGrid.Rows.Add("PART I","GROSS PROFIT AND CONTRACT PRICE","","Lines 5–18");
            worksheetGrid.Rows[hp].DefaultCellStyle.BackColor=Color.FromArgb(212,230,248);
            worksheetGrid.Rows[hp].DefaultCellStyle.Font=fontStrong;
            for(int i=5;i<=26;i++){
                if(i==19){ int hp2=worksheetGrid.Rows.Add("PART II","INSTALLMENT SALE INCOME","","Lines 19–26"); worksheetGrid.Rows[hp2].DefaultCellStyle.BackColor=Color.FromArgb(212,230,248); worksheetGrid.Rows[hp2].DefaultCellStyle.Font=fontStrong; }
                string origin = i==5||i==6||i==8||i==9||i==11||i==12||i==15 ? "Sale Details" : i==25 ? "Preparer entry" : i==21||i==23 ? "Payment ledger" : "Calculated";
                int row=worksheetGrid.Rows.Add(i.ToString(),LineDescriptions[i],i==19?r.Lines[i].ToString("0.000000"):TaxCalculator.Money(r.Lines[i]),origin);
                if(i==16||i==18||i==19||i==24||i==26) { worksheetGrid.Rows[row].DefaultCellStyle.BackColor=Pale; worksheetGrid.Rows[row].DefaultCellStyle.Font=fontStrong; }
            }
            // Three states: not a related-party sale, Part III applying this year, or a
            // related-party sale with nothing required for this year.
            string partIIIStatus = !model.relatedParty ? "Not applicable — unrelated sale" : (r.PartIIIRequired ? "Related-party section applies" : "Not required for this year");
            int hp3=worksheetGrid.Rows.Add("PART III","RELATED-PARTY INSTALLMENT SALE INCOME",partIIIStatus,"Lines 27–37");
            worksheetGrid.Rows[hp3].DefaultCellStyle.BackColor=Color.FromArgb(212,230,248);
            worksheetGrid.Rows[hp3].DefaultCellStyle.Font=fontStrong;
            RelatedPartyDisposition partIIIDisposition=TaxCalculator.FindRelatedDisposition(model,r.Year,false);
            string exceptionCode=partIIIDisposition==null?"":(partIIIDisposition.exceptionCode??"");
            worksheetGrid.Rows.Add("27",LineDescriptions[27],r.PartIIIRequired?(model.relatedPartyName??""):"—","Part III input");
            worksheetGrid.Rows.Add("28",LineDescriptions[28],r.PartIIIRequired?(r.PartIIISecondDisposition?"Yes":"No"):"—","Part III input");
            worksheetGrid.Rows.Add("29",LineDescriptions[29],r.PartIIIRequired && r.PartIIISecondDisposition?(exceptionCode==""?"None":"29"+exceptionCode):"—","Part III input");
            for(int i=30;i<=37;i++){
                int row=worksheetGrid.Rows.Add(i.ToString(),LineDescriptions[i],r.PartIIICalculated?TaxCalculator.Money(r.Lines[i]):"—",i==30 || i==36?"Preparer entry":"Calculated");
                if(i==35 || i==37) { worksheetGrid.Rows[row].DefaultCellStyle.BackColor=Pale; worksheetGrid.Rows[row].DefaultCellStyle.Font=fontStrong; }
            }
            numLine25.Value=Clamp(numLine25,TaxCalculator.Line25ForYear(model,r.Year));
            // The note explains why the PDF may be unavailable. Years other than EditionYear are
            // for workpapers only, and an invalid result is blocked.
            lblFormNote.Text=r.Year!=EditionYear?"Historical year "+r.Year+" is available for calculation workpapers only. Official PDF export is limited to 2026.":(r.Valid?(model.relatedParty?"Part III included when applicable. Generate the official 2026 IRS PDF; attach any required exception 29e explanation separately.":"Generate the one-page official 2026 IRS Form 6252 PDF. Review before filing."):"BLOCKED: Fix validation errors, including Part III if applicable, before generating the Form 6252 PDF.");
            } finally { loading=false; }
            // Called after the finally block has cleared `loading`, because UpdateLineExplanation
            // returns at once while it is set.
            UpdateLineExplanation();
        }
        private void UpdateLineExplanation(){
            if(txtLineExplanation==null || worksheetGrid==null || numYear==null || loading) return; if(worksheetGrid.CurrentRow==null) return; int lineNumber; if(!int.TryParse(Convert.ToString(worksheetGrid.CurrentRow.Cells[0].Value),out lineNumber)) return;
            try { AnnualResult r=TaxCalculator.Calculate(model,YearValue(numYear)); decimal[] v=r.Lines; string explanation; switch(lineNumber) { case 7: explanation="Selling price "+TaxCalculator.Money(v[5])+" - assumed debt "+TaxCalculator.Money(v[6]); break; case 10: explanation="Original basis "+TaxCalculator.Money(v[8])+" - depreciation "+TaxCalculator.Money(v[9]); break; case 13: explanation="Adjusted basis + selling expenses + Form 4797 recapture (lines 10 + 11 + 12)."; break; case 14: explanation="Selling price "+TaxCalculator.Money(v[5])+" - installment-sale basis "+TaxCalculator.Money(v[13]); break; case 16: explanation="Gain "+TaxCalculator.Money(v[14])+" - home exclusion "+TaxCalculator.Money(v[15]); break; case 17: explanation="Excess of assumed debt over installment-sale basis, or zero."; break; case 18: explanation="Selling price minus assumed debt plus excess debt (lines 7 + 17)."; break; case 19: explanation="Gross profit "+TaxCalculator.Money(v[16])+" / contract price "+TaxCalculator.Money(v[18])+" = "+v[19].ToString("P4")+"."; break; case 20: explanation="Excess buyer-assumed debt (line 17), in year of sale only."; break; case 21: explanation="Sum of principal marked Received during "+r.Year+". Interest and Planned installments excluded."; break; case 22: explanation="Deemed payment "+TaxCalculator.Money(v[20])+" + received principal "+TaxCalculator.Money(v[21]); break; case 23: explanation="Prior-year principal received plus prior deemed payments, if applicable."; break; case 24: explanation="Current-year payments "+TaxCalculator.Money(v[22])+" x gross profit ratio "+r.Ratio.ToString("P4")+"."; break; case 25: explanation="Ordinary-income portion entered manually by the preparer for "+r.Year+"."; break; case 26: explanation="Installment-sale income "+TaxCalculator.Money(v[24])+" - ordinary-income portion "+TaxCalculator.Money(v[25]); break; case 27: explanation="Related-party identity from Part III editor: name, address, TIN."; break; case 28: explanation="Set Yes only when the related party actually disposed of the property within this selected tax year."; break; case 29: explanation="When an exception 29a–e applies, lines 30–37 remain blank. Exception 29e requires separate explanatory attachment."; break; case 30: explanation="Cumulative related-party amount realized on second dispositions; reviewed preparer input."; break; case 31: explanation="Original sale contract price: line 18 = "+TaxCalculator.Money(v[18]); break; case 32: explanation="Smaller of related-party cumulative disposition price (30) or original contract price (31)."; break; case 33: explanation="Payments through current year: line 22 + prior payments/deemed receipts at line 23."; break; case 34: explanation="Excess related-party disposition price over payments already received, minimum zero."; break; case 35: explanation="Line 34 multiplied by original sale gross-profit ratio (line 19)."; break; case 36: explanation="Ordinary recapture portion of line 35: explicit preparer entry, not calculated automatically."; break; case 37: explanation="Related-party capital/4797 income: line 35 minus line 36."; break; default: explanation=LineDescriptions[lineNumber]+". Review the source input on Sale Details."; break; }
                string value; if(lineNumber==29) value=r.PartIIIException?"Exception 29"+r.PartIIIExceptionCode:"None"; else if(lineNumber==28) value=r.PartIIISecondDisposition?"Yes":"No"; else if(lineNumber==27) value=model.relatedPartyName??""; else if(lineNumber==19) value=v[19].ToString("0.000000"); else value=TaxCalculator.Money(v[lineNumber]); txtLineExplanation.Text="Line "+lineNumber+" = "+value+".  "+explanation; }
            catch { txtLineExplanation.Text="Correct input errors to see this line's calculation."; }
        }
        /// <summary>
        /// Shows one row per year. Rows run from the later of the sale year and
        /// FirstSupportedTaxYear up to the latest of the sale year, the selected year and any
        /// parsable payment date. That end year is capped at 40 years after the sale and at
        /// EditionYear. For example, a sale two years before FirstSupportedTaxYear with payments
        /// dated after EditionYear yields rows FirstSupportedTaxYear through EditionYear.
        /// </summary>
        private void RefreshAnnual(){ loading=true; annualGrid.Rows.Clear(); DateTime sale=TaxCalculator.Date(model.sold); int start=sale.Year; int last=Math.Max(start,YearValue(numYear)); foreach(PaymentRecord p in model.payments){ try{last=Math.Max(last,TaxCalculator.Date(p.date).Year);}catch{} } last=Math.Min(EditionYear,Math.Min(last,start+40));
            for(int y=Math.Max(start,FirstSupportedTaxYear);y<=last;y++){ AnnualResult r=TaxCalculator.Calculate(model,y); annualGrid.Rows.Add(y,TaxCalculator.Money(r.PrincipalReceived),TaxCalculator.Money(r.PrincipalPlanned),TaxCalculator.Money(r.InterestReceived),TaxCalculator.Money(r.Lines[20]),TaxCalculator.Money(r.Lines[24]),r.Valid?"Review":"Blocked"); }
            loading=false;
        }
        /// <summary>
        /// The current sale is read first so its edits are kept, and bad entries cancel the new
        /// sale. The blank sale is added to the portfolio and made active before its empty values
        /// are loaded into the controls.
        /// </summary>
        private void NewBlank(){ try{ReadInputs();}catch(Exception ex){Error("Correct payment entries before adding a new sale",ex);return;} model=new SaleProject(); portfolioSales.Add(model); PopulateInputs(); RefreshAll(); tabs.SelectedTab=detailsTab; }
        private void LoadExample(){ if(MessageBox.Show(this,"Add a demonstration sale to the portfolio?","Load example",MessageBoxButtons.YesNo)!=DialogResult.Yes) return; try{ReadInputs();}catch(Exception ex){Error("Correct current payment entries",ex);return;} model=TaxCalculator.Sample(); portfolioSales.Add(model); PopulateInputs(); RefreshAll(); tabs.SelectedTab=dashboardTab; }

        /// <summary>
        /// Deletes preview PDFs in the recovery folder last written more than a day ago. A file
        /// that is locked or protected is skipped without stopping the loop.
        /// </summary>
        private static void CleanupOldPreviews(){ try{if(Directory.Exists(RecoveryFolder)) foreach(string file in Directory.GetFiles(RecoveryFolder,"preview_*.pdf")) try{if(File.GetLastWriteTimeUtc(file)<DateTime.UtcNow.AddDays(-1)) File.Delete(file);}catch(IOException){}catch(System.UnauthorizedAccessException){}}catch(IOException){}}
        /// <summary>
        /// Writes the whole portfolio and the active index as UTF-8 JSON without a BOM. The file
        /// goes to a .tmp first, the current recovery file is copied to .backup, then the .tmp is
        /// copied over it and removed. A failure during writing therefore leaves the previous
        /// recovery file intact. It returns false during a load or on any error.
        /// </summary>
        private bool TryAutoSave(bool onClosing){
            if(loading || model==null || paymentGrid==null) return false; try{ ReadInputs(); Directory.CreateDirectory(RecoveryFolder); PortfolioFile snapshot=new PortfolioFile(); snapshot.sales=portfolioSales; snapshot.activeIndex=portfolioSales.IndexOf(model); snapshot.version="13.0"; JavaScriptSerializer serializer=new JavaScriptSerializer(); serializer.MaxJsonLength=int.MaxValue; string tmp=RecoveryPath+".tmp"; File.WriteAllText(tmp,serializer.Serialize(snapshot),new UTF8Encoding(false)); if(File.Exists(RecoveryPath)) File.Copy(RecoveryPath,RecoveryPath+".backup",true); File.Copy(tmp,RecoveryPath,true); File.Delete(tmp); lastAutosavedUtc=DateTime.UtcNow; if(lblSaveState!=null) lblSaveState.Text="Recovery saved locally at "+DateTime.Now.ToString("h:mm tt")+"  |  Save portfolio for a named file"; return true; }
            catch(Exception ex){ if(lblSaveState!=null) lblSaveState.Text="Autosave unavailable — check input fields and Save Portfolio"; if(onClosing) MessageBox.Show(this,"Your latest work could not be autosaved. Please correct invalid amounts and use Save Portfolio.\n\n"+ex.Message,"Recovery snapshot was not saved",MessageBoxButtons.OK,MessageBoxIcon.Warning); return false; }
        }
        /// <summary>
        /// Runs once after the window is shown. Declining copies the recovery file to a
        /// time-stamped "declined_recovery_" file and keeps the original until the next autosave
        /// replaces it. Accepting loads it only if it carries the portfolio product marker and at
        /// least one sale.
        /// </summary>
        private void OfferRecovery(){
            try { if(!File.Exists(RecoveryPath)) return; DateTime savedAt=File.GetLastWriteTime(RecoveryPath); DialogResult r=MessageBox.Show(this,"A local recovery copy from "+savedAt.ToString("g")+" was found.\n\nRestore the saved sales from your last session?\nChoose No to begin with a blank sale. The old copy will be archived.","Recover previous session",MessageBoxButtons.YesNo,MessageBoxIcon.Question); if(r!=DialogResult.Yes) { File.Copy(RecoveryPath,Path.Combine(RecoveryFolder,"declined_recovery_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".poi6252"),true); return; }
                JavaScriptSerializer serializer=new JavaScriptSerializer(); serializer.MaxJsonLength=int.MaxValue; PortfolioFile project=serializer.Deserialize<PortfolioFile>(File.ReadAllText(RecoveryPath,Encoding.UTF8));
                if(project==null || project.product!="POI-6252-PORTFOLIO" || project.sales==null || project.sales.Count==0) throw new InvalidDataException("The recovery file does not contain a valid sales portfolio.");
                // Sales saved without a ledger get an empty list, so later code can count and loop
                // over payments. The stored active index is clamped into range, so -1 selects the
                // first sale and a too-large index the last.
                portfolioSales=project.sales; foreach(SaleProject item in portfolioSales) { if(item.payments==null) item.payments=new List<PaymentRecord>(); } model=portfolioSales[Math.Max(0,Math.Min(project.activeIndex,portfolioSales.Count-1))]; currentPath=""; PopulateInputs(); RefreshAll(); }
            catch(Exception ex){ MessageBox.Show(this,"Could not restore the local snapshot. The original is retained at:\n"+RecoveryPath+"\n\n"+ex.Message,"Recovery failed",MessageBoxButtons.OK,MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Reads the inputs before the dialog opens, so the file holds what is on screen. It writes
        /// the same JSON shape as autosave, with a UTF-8 BOM, and remembers the path for the next
        /// suggested name.
        /// </summary>
        private void SaveProject(){
            try{
                ReadInputs();
                SaveFileDialog save=new SaveFileDialog(); save.Title="Save all sales in portfolio"; save.Filter="Form 6252 portfolio (*.poi6252)|*.poi6252|JSON portfolio (*.json)|*.json"; save.DefaultExt="poi6252"; save.FileName=string.IsNullOrEmpty(currentPath)?"Form6252_Sales_Portfolio.poi6252":Path.GetFileName(currentPath);
                if(save.ShowDialog(this)!=DialogResult.OK) return;
                JavaScriptSerializer serializer=new JavaScriptSerializer(); serializer.MaxJsonLength=int.MaxValue; PortfolioFile snapshot=new PortfolioFile(); snapshot.sales=portfolioSales; snapshot.activeIndex=portfolioSales.IndexOf(model); File.WriteAllText(save.FileName,serializer.Serialize(snapshot),new UTF8Encoding(true)); currentPath=save.FileName; MessageBox.Show(this,"Saved "+portfolioSales.Count+" sale(s) to:\n\n"+currentPath,"Portfolio saved",MessageBoxButtons.OK,MessageBoxIcon.Information);
            } catch(Exception ex){ Error("Unable to save portfolio",ex); }
        }
        /// <summary>
        /// Accepts two formats. A portfolio with the "POI-6252-PORTFOLIO" marker and at least one
        /// sale is loaded first. Otherwise the text is read again as a single-sale project with the
        /// "POI-6252" marker and wrapped into a one-sale portfolio. Any other content throws, and
        /// the current portfolio stays open.
        /// </summary>
        private void OpenProject(){
            try{
                OpenFileDialog open=new OpenFileDialog(); open.Filter="Form 6252 portfolio or project (*.poi6252;*.json)|*.poi6252;*.json|All files (*.*)|*.*"; if(open.ShowDialog(this)!=DialogResult.OK) return; if(MessageBox.Show(this,"Open the selected file? Current unsaved changes will be replaced.","Open portfolio",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes) return;
                JavaScriptSerializer serializer=new JavaScriptSerializer(); serializer.MaxJsonLength=int.MaxValue; string json=File.ReadAllText(open.FileName,Encoding.UTF8); PortfolioFile portfolio=serializer.Deserialize<PortfolioFile>(json);
                if(portfolio!=null && portfolio.product=="POI-6252-PORTFOLIO" && portfolio.sales!=null && portfolio.sales.Count>0) { portfolioSales=portfolio.sales; foreach(SaleProject item in portfolioSales) { if(item.payments==null) item.payments=new List<PaymentRecord>(); } model=portfolioSales[Math.Max(0,Math.Min(portfolio.activeIndex,portfolioSales.Count-1))]; }
                else { ProjectFile legacy=serializer.Deserialize<ProjectFile>(json); if(legacy==null || legacy.product!="POI-6252" || legacy.state==null) throw new Exception("This is not a compatible Form 6252 portfolio or earlier single-sale project."); model=legacy.state; if(model.payments==null) model.payments=new List<PaymentRecord>(); portfolioSales=new List<SaleProject>{model}; }
                currentPath=open.FileName; PopulateInputs(); RefreshAll(); tabs.SelectedTab=dashboardTab; MessageBox.Show(this,"Opened "+portfolioSales.Count+" sale(s). Review the selected year and calculations.","Portfolio loaded",MessageBoxButtons.OK,MessageBoxIcon.Information);
            } catch(Exception ex){ Error("Unable to open portfolio",ex); }
        }
        /// <summary>
        /// Existing rows are validated first, since the new row would otherwise sit beside an
        /// unreadable ledger. The new row starts as a planned zero-amount payment dated on the sale
        /// date, with the principal cell open for editing.
        /// </summary>
        private void AddPayment(){ try{ReadInputs();}catch(Exception ex){Error("Fix the existing payment entries first",ex);return;} string defaultDate=model.sold; paymentGrid.Rows.Add(defaultDate,0M,0M,"Manual payment","planned","","regular","",""); tabs.SelectedTab=paymentsTab; paymentGrid.CurrentCell=paymentGrid.Rows[paymentGrid.Rows.Count-1].Cells[1]; paymentGrid.BeginEdit(true); }
        /// <summary>
        /// Full-row selection means SelectedRows[0] is the highlighted ledger row. The change
        /// reaches the model through RefreshAll's ReadInputs.
        /// </summary>
        private void DeletePayment(){ if(paymentGrid.SelectedRows.Count<1)return; if(MessageBox.Show("Delete the selected payment entry?","Delete payment",MessageBoxButtons.YesNo)==DialogResult.Yes){paymentGrid.Rows.RemoveAt(paymentGrid.SelectedRows[0].Index);RefreshAll();} }
        /// <summary>
        /// Asks for the actual receipt date, starting from the row's stored received date when it
        /// is in yyyy-MM-dd form and from today otherwise. On OK only the status and received-date
        /// cells change, and the scheduled payment date is kept.
        /// </summary>
        private void MarkReceived(){ if(paymentGrid.SelectedRows.Count<1)return; DataGridViewRow row=paymentGrid.SelectedRows[0]; using(Form dialog=new Form()) { dialog.Text="Record actual payment receipt"; dialog.StartPosition=FormStartPosition.CenterParent; dialog.FormBorderStyle=FormBorderStyle.FixedDialog; dialog.MaximizeBox=false; dialog.MinimizeBox=false; dialog.ClientSize=new Size(405,170); Label lbl=Label("Actual date the payment was received:",10,true,Navy); At(lbl,15,15,365,31); dialog.Controls.Add(lbl); DateTimePicker picker=DatePicker(); At(picker,15,54,245,30); string raw=Convert.ToString(row.Cells[5].Value); DateTime parsed; if(DateTime.TryParseExact(raw,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed)) picker.Value=parsed; else picker.Value=DateTime.Today; dialog.Controls.Add(picker); Button ok=Button("Mark Received",delegate{dialog.DialogResult=DialogResult.OK;},true); At(ok,15,112,170,33); dialog.Controls.Add(ok); Button cancel=Button("Cancel",delegate{dialog.DialogResult=DialogResult.Cancel;},false); At(cancel,190,112,110,33); dialog.Controls.Add(cancel); dialog.AcceptButton=ok; dialog.CancelButton=cancel; if(dialog.ShowDialog(this)!=DialogResult.OK) return; row.Cells[4].Value="received"; row.Cells[5].Value=picker.Value.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture); RefreshAll(); } }
        /// <summary>
        /// Adds a planned "extra principal" row dated today with zero amounts. The message reminds
        /// the user that later planned rows may need adjusting, since the row adds to the ledger
        /// rather than replacing entries.
        /// </summary>
        private void AddSpecialPayment(){ try{ReadInputs();}catch(Exception ex){Error("Correct the existing payment entries first",ex);return;} int row=paymentGrid.Rows.Add(DateTime.Today.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),0M,0M,"Extra principal / balloon / payoff — enter amounts","planned","","extra principal","",""); tabs.SelectedTab=paymentsTab; paymentGrid.CurrentCell=paymentGrid.Rows[row].Cells[1]; paymentGrid.BeginEdit(true); MessageBox.Show(this,"Choose Extra principal, Balloon or Payoff in the Type column. Enter the principal and interest, then use Mark received to record its actual date. Adjust any later planned installments so the ledger does not double-count principal.","Special payment",MessageBoxButtons.OK,MessageBoxIcon.Information); }
        /// <summary>
        /// The schedule is built before the confirmation so the message can state how many entries
        /// will replace the ledger. Declining leaves the ledger untouched.
        /// </summary>
        private void GenerateSchedule(){ try{ReadInputs();List<PaymentRecord> payments=TaxCalculator.GenerateSchedule(model);DialogResult r=MessageBox.Show(this,"Generate "+payments.Count+" payment entries? This will REPLACE the entire current ledger.\n\nOnly the closing down payment will be marked Received. Future installments start as Planned.","Generate amortization schedule",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);if(r!=DialogResult.Yes)return;model.payments=payments;PopulateInputs();RefreshAll();tabs.SelectedTab=paymentsTab;}catch(Exception ex){Error("Cannot generate schedule",ex);} }
        /// <summary>
        /// After confirmation, TaxCalculator.ReforecastFuture builds the replacement ledger from
        /// the current model and today's date. The controls are then reloaded from it.
        /// </summary>
        private void RecalculateFuturePlan(){
            try {
                ReadInputs();
                if (MessageBox.Show(this,"Recalculate only FUTURE PLANNED installments using actual receipts through today?\n\nThe original maturity is retained, but future payment amounts change. This replaces planned future entries. Past actual receipts are preserved. Resolve overdue planned rows first.\n\nContinue?","Recalculate future payment plan",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes) return;
                model.payments=TaxCalculator.ReforecastFuture(model,DateTime.Today);
                PopulateInputs(); RefreshAll(); tabs.SelectedTab=paymentsTab;
                MessageBox.Show(this,"Future installments were recalculated. Review the note terms, scheduled interest and any balloon or payoff provisions before using this report.","Future schedule updated",MessageBoxButtons.OK,MessageBoxIcon.Information);
            } catch(Exception ex){ Error("Cannot recalculate future payments",ex); }
        }
        /// <summary>
        /// Uses the same year range as RefreshAnnual and writes amounts with invariant "0.00"
        /// formatting and validity as "yes" or "no". The file is UTF-8 with a BOM, and the name is
        /// built from the cleaned property description.
        /// </summary>
        private void ExportAnnual(){ try{ReadInputs();SaveFileDialog s=new SaveFileDialog();s.Filter="Annual CSV report (*.csv)|*.csv";s.FileName="Form6252_Annual_"+CleanFileName(model.property)+".csv";if(s.ShowDialog(this)!=DialogResult.OK)return;StringBuilder csv=new StringBuilder("tax_year,principal_received,principal_planned,interest_received,deemed_payment,installment_gain,valid\r\n");int start=TaxCalculator.Date(model.sold).Year;int last=Math.Max(start,YearValue(numYear));foreach(PaymentRecord p in model.payments){try{last=Math.Max(last,TaxCalculator.Date(p.date).Year);}catch{}} for(int y=Math.Max(start,FirstSupportedTaxYear);y<=Math.Min(EditionYear,Math.Min(last,start+40));y++){AnnualResult r=TaxCalculator.Calculate(model,y);csv.Append(y).Append(",").Append(r.PrincipalReceived.ToString("0.00",CultureInfo.InvariantCulture)).Append(",").Append(r.PrincipalPlanned.ToString("0.00",CultureInfo.InvariantCulture)).Append(",").Append(r.InterestReceived.ToString("0.00",CultureInfo.InvariantCulture)).Append(",").Append(r.Lines[20].ToString("0.00",CultureInfo.InvariantCulture)).Append(",").Append(r.Lines[24].ToString("0.00",CultureInfo.InvariantCulture)).Append(",").Append(r.Valid?"yes":"no").Append("\r\n");}File.WriteAllText(s.FileName,csv.ToString(),new UTF8Encoding(true));MessageBox.Show(this,"Annual report exported.","CSV export");}catch(Exception ex){Error("Unable to export annual report",ex);} }
        /// <summary>
        /// Every field is quoted, with inner quotes doubled. For example, a "b becomes "a ""b""",
        /// so commas and quotes in descriptions survive ParseCsv.
        /// </summary>
        private static string CsvEscape(string text){return "\""+(text??"").Replace("\"","\"\"")+"\"";}
        /// <summary>
        /// The header names match the ones ImportCsv looks for, so an exported ledger can be
        /// imported again. Text fields are quoted, and amounts are written unquoted with the
        /// invariant culture.
        /// </summary>
        private void ExportCsv(){ try{ReadInputs();SaveFileDialog s=new SaveFileDialog(); s.Filter="CSV payment ledger (*.csv)|*.csv"; s.FileName="6252_Payments.csv"; if(s.ShowDialog(this)!=DialogResult.OK)return; StringBuilder csv=new StringBuilder("date,principal,interest,description,status,received_date,type\r\n"); foreach(PaymentRecord p in model.payments){ csv.Append(CsvEscape(p.date)).Append(',').Append(p.principal.ToString("0.00",CultureInfo.InvariantCulture)).Append(',').Append(p.interest.ToString("0.00",CultureInfo.InvariantCulture)).Append(',').Append(CsvEscape(p.description)).Append(',').Append(CsvEscape(p.status)).Append(',').Append(CsvEscape(p.receivedDate??"")).Append(',').Append(CsvEscape(p.type??"regular")).Append("\r\n"); } File.WriteAllText(s.FileName,csv.ToString(),new UTF8Encoding(true)); MessageBox.Show("Payment ledger exported.","CSV export"); }catch(Exception ex){Error("CSV export failed",ex);} }
        /// <summary>
        /// Character-by-character CSV reader. Inside quotes, "" becomes one quote and commas or
        /// line breaks are kept. Outside quotes, a comma ends a cell and CR, LF or CRLF ends a row.
        /// Blank lines are dropped, a final row without a line break is kept and an unclosed quote
        /// throws. For example, a,"b,c" becomes the two cells a and b,c.
        /// </summary>
        private static List<List<string>> ParseCsv(string input){ List<List<string>> rows=new List<List<string>>(); List<string> row=new List<string>(); StringBuilder cell=new StringBuilder(); bool quoted=false; for(int i=0;i<input.Length;i++){ char c=input[i]; if(quoted){ if(c=='"' && i+1<input.Length && input[i+1]=='"'){cell.Append('"');i++;} else if(c=='"') quoted=false; else cell.Append(c); continue; } if(c=='"'){quoted=true;continue;} if(c==','){row.Add(cell.ToString());cell.Length=0;continue;} if(c=='\r' || c=='\n'){ if(c=='\r' && i+1<input.Length && input[i+1]=='\n') i++; row.Add(cell.ToString()); cell.Length=0; if(row.Count>1 || row[0].Length>0) rows.Add(row); row=new List<string>(); continue;} cell.Append(c); } if(quoted) throw new Exception("CSV contains an unclosed quoted field."); if(cell.Length>0 || row.Count>0){row.Add(cell.ToString());rows.Add(row);} return rows; }
        /// <summary>
        /// Reads .xlsx files through ExcelPaymentReader and everything else as CSV. Row 0 must be a
        /// header naming at least date, principal, interest and status. Column order is free, and
        /// the description, received_date and type columns are optional.
        /// </summary>
        private void ImportCsv(){ try{ OpenFileDialog o=new OpenFileDialog(); o.Filter="Payment files (*.csv;*.xlsx)|*.csv;*.xlsx|CSV files (*.csv)|*.csv|Excel workbook (*.xlsx)|*.xlsx"; if(o.ShowDialog(this)!=DialogResult.OK) return; List<List<string>> rows=o.FileName.EndsWith(".xlsx",StringComparison.OrdinalIgnoreCase)?ExcelPaymentReader.ReadRows(o.FileName):ParseCsv(File.ReadAllText(o.FileName)); if(rows.Count<2) throw new Exception("CSV must include header and at least one payment."); List<string> header=rows[0]; int di=IndexOf(header,"date"),pi=IndexOf(header,"principal"),ii=IndexOf(header,"interest"),desi=IndexOf(header,"description"),sti=IndexOf(header,"status"),rdi=IndexOf(header,"received_date"),ti=IndexOf(header,"type"); if(di<0||pi<0||ii<0||sti<0) throw new Exception("Import requires date,principal,interest,status headers. Mark each payment as planned or received.");
                // Each row is validated before anything changes, and a bad date, negative amount
                // or unknown status aborts with its 1-based file row. Amounts use the invariant
                // culture. The user confirms the replacement only after the whole file has parsed.
                List<PaymentRecord> imported=new List<PaymentRecord>(); for(int ln=1;ln<rows.Count;ln++){ List<string> cells=rows[ln]; PaymentRecord p=new PaymentRecord(); p.date=NormalizeImportedDate(Cell(cells,di).Trim()); TaxCalculator.Date(p.date); p.principal=decimal.Parse(Cell(cells,pi),CultureInfo.InvariantCulture); p.interest=decimal.Parse(Cell(cells,ii),CultureInfo.InvariantCulture); if(p.principal<0M || p.interest<0M) throw new Exception("Negative amount on row "+(ln+1)); p.description=desi>=0?Cell(cells,desi):"Imported payment"; p.status=Cell(cells,sti).Trim().ToLowerInvariant(); p.receivedDate=rdi>=0 && !string.IsNullOrWhiteSpace(Cell(cells,rdi))?NormalizeImportedDate(Cell(cells,rdi).Trim()):""; p.type=ti>=0 && !string.IsNullOrWhiteSpace(Cell(cells,ti))?Cell(cells,ti).Trim().ToLowerInvariant():"regular"; if(p.status!="received" && p.status!="planned") throw new Exception("Row "+(ln+1)+" has invalid Status. Use planned or received."); imported.Add(p); } if(MessageBox.Show("Replace the current payment ledger with "+imported.Count+" imported payments?","Import CSV",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
                // The inputs are read again after the dialogs, so edits to other fields are kept
                // when the ledger is replaced and the controls reloaded.
                ReadInputs(); model.payments=imported; PopulateInputs(); RefreshAll(); }catch(Exception ex){ Error("CSV import failed",ex); }
        }
        /// <summary>
        /// Tries three formats in order: yyyy-MM-dd, then an OLE Automation date number between 2
        /// and 80000 as spreadsheets store dates, then an en-US month/day/year text. All are
        /// returned as yyyy-MM-dd, and anything else throws with the raw value.
        /// </summary>
        private static string NormalizeImportedDate(string raw) { DateTime d; if(DateTime.TryParseExact(raw,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out d)) return d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture); double oa; if(double.TryParse(raw,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out oa) && oa>=2 && oa<80000) return DateTime.FromOADate(oa).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture); if(DateTime.TryParse(raw,CultureInfo.GetCultureInfo("en-US"),System.Globalization.DateTimeStyles.None,out d)) return d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture); throw new Exception("Unrecognized payment date: "+raw); }
        /// <summary>
        /// Header match ignores case and surrounding spaces. It also removes a leading BOM, which a
        /// UTF-8 file with a BOM leaves attached to the first header name.
        /// </summary>
        private static int IndexOf(List<string> headers,string name){ for(int i=0;i<headers.Count;i++) if(headers[i].Trim().TrimStart('\uFEFF').Equals(name,StringComparison.OrdinalIgnoreCase)) return i; return -1; }
        /// <summary>
        /// A missing optional column or a short row gives an empty string, which the import treats
        /// as a blank value.
        /// </summary>
        private static string Cell(List<string> row,int index){ return index>=0 && index<row.Count?row[index]:""; }
        private void SetLine25(){ try{ReadInputs();int year=YearValue(numYear);decimal value=numLine25.Value;TaxCalculator.SetLine25(model,year,value);RefreshAll();MessageBox.Show("Manual line 25 amount saved for "+year+". This does not calculate recapture or establish eligibility.","Line 25",MessageBoxButtons.OK,MessageBoxIcon.Information);}catch(Exception ex){Error("Cannot apply line 25",ex);} }
        /// <summary>
        /// Checks run in order: current result, export allowance, edition year, validity, name and
        /// property, warning confirmation, blank-TIN confirmation. Only then is a preview written
        /// under a unique name in the recovery folder and the export counted. Saving copies that
        /// preview, and a 29e explanation adds a draft text file beside it.
        /// </summary>
        private void GenerateFormPdf()
        {
            try{AnnualResult r=CurrentResult();if(!License6252.CanExport()){MessageBox.Show(this,"The five complimentary PDF exports have been used. You can continue editing projects, but further PDF exports require a one-time passcode for this 2026 edition.","Registration required",MessageBoxButtons.OK,MessageBoxIcon.Information);ShowRegistration();return;}if(r.Year!=EditionYear){MessageBox.Show(this,"Form 6252 Manager 2026 allows calculation worksheets for tax years 2023 through 2026. Only the official 2026 PDF template has been integrated and validated. A prior-year PDF cannot be generated using the 2026 form layout.","Official PDF edition mismatch",MessageBoxButtons.OK,MessageBoxIcon.Information);tabs.SelectedTab=worksheetTab;return;}
            if(!r.Valid){MessageBox.Show(this,"PDF generation is blocked by the following errors:\n\n- "+string.Join("\n- ",r.Errors.ToArray()),"Resolve calculations first",MessageBoxButtons.OK,MessageBoxIcon.Warning);tabs.SelectedTab=worksheetTab;return;}
            if(string.IsNullOrWhiteSpace(model.seller) || string.IsNullOrWhiteSpace(model.property)){MessageBox.Show(this,"Enter a taxpayer name and property description before generating the form.","Missing information",MessageBoxButtons.OK,MessageBoxIcon.Warning);tabs.SelectedTab=detailsTab;return;}
            if(r.Warnings.Count>0){string w=string.Join("\n- ",r.Warnings.ToArray());if(MessageBox.Show(this,"Please review the tax warnings before exporting:\n\n- "+w+"\n\nConfirm that the special tax rules and supporting workpapers were reviewed?","Professional review required",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;}
            if(string.IsNullOrWhiteSpace(model.taxpayerId) && MessageBox.Show(this,"The taxpayer identifying number is blank. Create the review PDF anyway?","Missing taxpayer ID",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
            Directory.CreateDirectory(RecoveryFolder);string previewPath=Path.Combine(RecoveryFolder,"preview_"+Guid.NewGuid().ToString("N")+".pdf");
            // The export is recorded once the preview exists, before the user decides to save,
            // which matches the dialog's note that a preview counts as an export.
            Pdf6252.Generate(previewPath,model,r);License6252.RecordSuccessfulExport();
            try{Process.Start(new ProcessStartInfo(previewPath){UseShellExecute=true});}catch(Exception ex){MessageBox.Show(this,"PDF preview created at:\n"+previewPath+"\nOpen it manually to review.\n\n"+ex.Message,"Open PDF preview");}
            DialogResult save=MessageBox.Show(this,"The completed official Form 6252 has been created for PREVIEW.\n\nReview the figures and checkboxes in your PDF viewer. Choose Yes to save a copy or No to return.\n\nPreview counts as an export in evaluation mode.","Preview before saving",MessageBoxButtons.YesNo,MessageBoxIcon.Question);if(save!=DialogResult.Yes)return;
            SaveFileDialog s=new SaveFileDialog();
            s.Title="Save completed Form 6252 PDF";
            s.Filter="PDF document (*.pdf)|*.pdf";
            s.DefaultExt="pdf";
            s.FileName="Form6252_2026_"+CleanFileName(model.property)+".pdf";
            if(s.ShowDialog(this)!=DialogResult.OK)return;
            // The saved PDF is a byte copy of the previewed file, so the user keeps exactly what
            // was reviewed. An existing file of that name is overwritten.
            File.Copy(previewPath,s.FileName,true);
            string line29e="";
            if(r.PartIIIException && r.PartIIIExceptionCode=="e"){
                RelatedPartyDisposition du=TaxCalculator.FindRelatedDisposition(model,r.Year,false);
                // This check runs after the PDF has been copied. A missing explanation leaves the
                // saved PDF in place and reports through the outer "PDF generation failed" dialog.
                if(du==null || string.IsNullOrWhiteSpace(du.explanation)) throw new InvalidOperationException("The required line 29e explanation is missing.");
                // The statement is saved beside the PDF as <pdf name>_LINE29E_EXPLANATION.txt, in
                // UTF-8 without a BOM.
                string leFile=Path.Combine(Path.GetDirectoryName(s.FileName),Path.GetFileNameWithoutExtension(s.FileName)+"_LINE29E_EXPLANATION.txt");
                File.WriteAllText(leFile,"2026 FORM 6252 — PART III, LINE 29e — SUPPORTING EXPLANATION"+Environment.NewLine+"Taxpayer: "+(model.seller??"")+Environment.NewLine+"Related party: "+(model.relatedPartyName??"")+Environment.NewLine+"Transaction: "+(model.property??"")+Environment.NewLine+"Second disposition: "+(du.disposalDate??"")+Environment.NewLine+Environment.NewLine+du.explanation+Environment.NewLine+Environment.NewLine+"DRAFT — preparer must review this explanation and attach an appropriate statement with the tax return.",new UTF8Encoding(false));
                line29e="\n\nA separate DRAFT line 29e supporting statement was saved:\n"+leFile+"\nReview, finalize, and attach it to the tax return. The main PDF remains one page.";
            }
            if(MessageBox.Show(this,"PDF generated successfully:\n\n"+s.FileName+line29e+"\n\nThis one-page PDF uses the original 2026 IRS Form 6252 artwork and overlays your calculations. Verify figures and eligibility before filing.\n\nOpen the PDF?","Form 6252 PDF saved",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)Process.Start(s.FileName);}catch(Exception ex){Error("PDF generation failed",ex);}
        }
        /// <summary>
        /// Invalid file-name characters and spaces become underscores, and the result is cut to 40
        /// characters. For example, "12 Oak St/Unit 4" becomes "12_Oak_St_Unit_4". Null or blank
        /// input gives "Sale".
        /// </summary>
        private static string CleanFileName(string input){string s=input??"Sale";foreach(char c in Path.GetInvalidFileNameChars())s=s.Replace(c,'_');s=s.Replace(' ','_');if(s.Length>40)s=s.Substring(0,40);return string.IsNullOrWhiteSpace(s)?"Sale":s;}
        /// <summary>
        /// Opens the publisher site in the default browser through the shell and reports any
        /// failure in an error dialog.
        /// </summary>
        private void OpenWebsite(){ try{Process.Start(new ProcessStartInfo("https://www.welnorio.com/"){UseShellExecute=true});}catch(Exception ex){Error("Unable to open website",ex);} }
        /// <summary>
        /// Builds a fixed-size modal About dialog with logo, edition text and
        /// License6252.TrialInfo().
        /// </summary>
        private void ShowAbout(){
            Form about=new Form(); about.Text="About Form 6252 Manager"; about.StartPosition=FormStartPosition.CenterParent; about.FormBorderStyle=FormBorderStyle.FixedDialog; about.MaximizeBox=false; about.MinimizeBox=false; about.ClientSize=new Size(520,340); about.BackColor=Color.White; about.Font=fontMain;
            PictureBox icon=new PictureBox(); At(icon,23,20,74,74); icon.SizeMode=PictureBoxSizeMode.Zoom; string iconPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"assets","WelnoRio_header.png"); if(File.Exists(iconPath)) icon.Image=Image.FromFile(iconPath); about.Controls.Add(icon);
            Label title=Label("Form 6252 Manager",17,true,Navy); At(title,110,24,352,34); about.Controls.Add(title);
            Label version=Label("2026 Edition  |  Version 13.0  |  One-time passcode",10,false,Muted); At(version,111,57,348,27); about.Controls.Add(version);
            Label body=Label("Published by LANRERIA Incorporated\n\nWelnoRio.com\nInstallment sale calculations, payment tracking and\nofficial Form 6252 PDF preparation.\n\n2023–2026 workpapers; only 2026 PDF export enabled.\nProfessional tax review required.",10,false,Ink); At(body,26,103,465,172); about.Controls.Add(body);
            Label trial=Label(License6252.TrialInfo(),9,true,Blue); At(trial,265,267,233,26); about.Controls.Add(trial);
            Button web=Button("Visit WelnoRio.com",delegate{OpenWebsite();},true); At(web,23,294,226,36); about.Controls.Add(web);
            Button close=Button("Close",delegate{about.Close();},false); At(close,389,294,100,36); about.Controls.Add(close);
            about.AcceptButton=close; about.ShowDialog(this);
            // A dialog shown modally is not disposed on closing, so it is released here with the
            // fonts its labels and buttons were given and the image, which keeps its file locked.
            foreach(Control c in about.Controls) if(c.Font!=fontMain) c.Font.Dispose(); if(icon.Image!=null) icon.Image.Dispose(); about.Dispose();
        }
        /// <summary>
        /// Modal registration dialog. It shows the installation ID, reformats the passcode as it is
        /// typed, and on a successful activation updates the status line and clears the code.
        /// </summary>
        private void ShowRegistration(){
            Form dialog=new Form(); dialog.Text="Register Form 6252 Manager - 2026 Edition"; dialog.StartPosition=FormStartPosition.CenterParent; dialog.FormBorderStyle=FormBorderStyle.FixedDialog; dialog.MinimizeBox=false; dialog.MaximizeBox=false; dialog.ClientSize=new Size(585,345); dialog.BackColor=Color.White; dialog.Font=fontMain;
            Label title=Label("One-time software registration",15,true,Navy); At(title,20,16,550,35); dialog.Controls.Add(title);
            Label status=Label(License6252.TrialInfo(),10,true,Blue); At(status,20,56,555,31); dialog.Controls.Add(status);
            Label instructions=Label("Use the same Installation ID and 12-digit passcode format as Amortization Pro. Provide the Installation ID when purchasing the 2026 edition. No license file or internet connection is required.",9,false,Muted); At(instructions,20,96,544,54); dialog.Controls.Add(instructions);
            Label idLabel=Label("YOUR INSTALLATION ID",9,true,Navy); At(idLabel,20,151,235,24); dialog.Controls.Add(idLabel);
            TextBox id=Txt(); id.Text=License6252.InstallationId; id.ReadOnly=true; id.Font=new Font("Consolas",13,FontStyle.Bold); id.BackColor=Pale; At(id,20,179,326,30); dialog.Controls.Add(id);
            Button copy=Button("Copy ID",delegate{Clipboard.SetText(id.Text);},false); At(copy,365,178,103,31); dialog.Controls.Add(copy);
            Label codeLabel=Label("ENTER YOUR 12-DIGIT PASSCODE",9,true,Navy); At(codeLabel,20,225,325,25); dialog.Controls.Add(codeLabel);
            TextBox code=Txt(); code.MaxLength=14; code.Font=new Font("Consolas",14,FontStyle.Bold); code.CharacterCasing=CharacterCasing.Upper; At(code,20,253,325,33); dialog.Controls.Add(code);
            // Text is reassigned only when the formatted value differs. The caret then moves to
            // the end, because replacing Text would otherwise put it back at the start.
            code.TextChanged+=delegate{string formatted=License6252.FormatPasscode(code.Text); if(code.Text!=formatted){code.Text=formatted;code.SelectionStart=code.Text.Length;}};
            Button activate=Button("Activate",delegate{if(License6252.Activate(code.Text)){MessageBox.Show(dialog,"This installation is registered for the Form 6252 2026 edition.","Registration successful",MessageBoxButtons.OK,MessageBoxIcon.Information);status.Text=License6252.TrialInfo();code.Clear();}else MessageBox.Show(dialog,"Passcode does not match the Installation ID. Please verify the 12 digits or contact WelnoRio.com.","Incorrect passcode",MessageBoxButtons.OK,MessageBoxIcon.Warning);},true); At(activate,365,253,105,33); dialog.Controls.Add(activate);
            Button close=Button("Close",delegate{dialog.Close();},false); At(close,469,298,96,32); dialog.Controls.Add(close);
            dialog.AcceptButton=activate; dialog.ShowDialog(this);
        }
        /// <summary>
        /// Shared error dialog owned by this window, with a caller-supplied heading above the
        /// exception message.
        /// </summary>
        private void Error(string title,Exception e){MessageBox.Show(this,title+":\n\n"+e.Message,"Form 6252 Manager",MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
}
