/*
 * Turns the window's fields into a LoanFileData and back, and runs the calculation under the
 * licence check. Calculate reads the form through ReadLoan and asks LicenseManager whether this
 * principal may be calculated. It then calls LoanEngine.Calculate, binds the rows, writes the
 * figures, records a use and refreshes the status line. Loan and Result keep only the last
 * successful calculation; ShowLoan clears them, and the reports refuse to run without them. Parse,
 * engine and file failures appear in the red message line.
 */
using System.Globalization;

namespace LoanReconciliationPayoffPro;

/// <summary>
/// The main window: the loan's fields and transactions, Calculate, the result rows and payoff
/// figures, the licence status, and the file, report and registration commands.
/// </summary>
public sealed class MainForm : Form
{
    private const string LoanFileFilter = "Loan files (*.json)|*.json|All files (*.*)|*.*";

    /// <summary>
    /// Kept in Enum.GetValues order; the type column lists their labels in this order, and ReadLoan
    /// maps a cell's label back by searching this array, so the first type with that label wins.
    /// </summary>
    private static readonly LoanTransactionType[] TransactionTypes =
        (LoanTransactionType[])Enum.GetValues(typeof(LoanTransactionType));

    private readonly TextBox _borrowerName = new();
    private readonly TextBox _loanNumber = new();
    private readonly TextBox _lenderName = new();
    private readonly TextBox _lenderAddress = new() { Multiline = true, Height = 48, ScrollBars = ScrollBars.Vertical };
    private readonly TextBox _lenderPhone = new();
    private readonly DateTimePicker _loanDate = new() { Format = DateTimePickerFormat.Short };
    private readonly DateTimePicker _payoffDate = new() { Format = DateTimePickerFormat.Short };
    private readonly TextBox _principal = new();
    private readonly TextBox _annualRate = new();
    /// <summary>
    /// DropDownList allows only the listed labels. ReadLoan casts SelectedIndex to InterestBasis
    /// and ShowLoan casts back, which lines up only while the enum's values run 0, 1, 2 and so on
    /// in the order the items are added.
    /// </summary>
    private readonly ComboBox _interestBasis = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _payoffFee = new();
    private readonly TextBox _notes = new() { Multiline = true, Height = 48, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// Rows come only from the Add transaction button and from ShowLoan; the column layout set in
    /// the constructor fixes which cell index ReadLoan reads for each field.
    /// </summary>
    private readonly DataGridView _transactions = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = true };
    private readonly DataGridView _rows = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false };
    /// <summary>
    /// Dark red line for parse errors, engine messages, licence refusals and file failures; each
    /// command clears it when it succeeds.
    /// </summary>
    private readonly Label _message = new() { Dock = DockStyle.Top, Height = 22, ForeColor = Color.DarkRed };
    private readonly Label _figures = new() { Dock = DockStyle.Bottom, Height = 44 };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 22 };

    public MainForm()
    {
        Text = "Loan Reconciliation & Payoff Pro";
        Size = new Size(1100, 800);
        StartPosition = FormStartPosition.CenterScreen;

        _interestBasis.Items.AddRange(Enum.GetValues(typeof(InterestBasis)).Cast<InterestBasis>()
            .Select(basis => LoanEngine.InterestBasisLabel(basis)).ToArray());
        _interestBasis.SelectedIndex = 0;

        // The column holds display labels, not enum values; ReadLoan turns a label back into its
        // type.
        var type = new DataGridViewComboBoxColumn { HeaderText = "Type", Width = 170 };
        type.Items.AddRange(TransactionTypes.Select(t => LoanEngine.TransactionTypeLabel(t)).ToArray());
        // Column order is date, type, amount, new rate, description; the Cell indexes 0 to 4 in
        // ReadLoan and the Rows.Add calls depend on it.
        _transactions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Date", Width = 100 });
        _transactions.Columns.Add(type);
        _transactions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Amount", Width = 110 });
        _transactions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "New rate %", Width = 90 });
        _transactions.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Description", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });

        // Label, control, label, control: AddField adds four controls per call, so each call fills
        // one row of this table.
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 4, AutoSize = true, Padding = new Padding(6) };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        AddField(fields, "Borrower name", _borrowerName, "Loan #", _loanNumber);
        AddField(fields, "Lender name", _lenderName, "Lender phone", _lenderPhone);
        AddField(fields, "Lender address", _lenderAddress, "Notes", _notes);
        AddField(fields, "Loan date", _loanDate, "Payoff date", _payoffDate);
        AddField(fields, "Original principal", _principal, "Annual rate %", _annualRate);
        AddField(fields, "Interest basis", _interestBasis, "Payoff fee", _payoffFee);

        var transactionButtons = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 130, FlowDirection = FlowDirection.TopDown };
        // A new row is dated today in the current culture's short date form and typed as a
        // payment. Its blank cells read back as zero or empty.
        AddButton(transactionButtons, "Add transaction", (_, _) => _transactions.Rows.Add(
            DateTime.Today.ToString("d"), LoanEngine.TransactionTypeLabel(LoanTransactionType.Payment), "", "", ""));
        AddButton(transactionButtons, "Delete transaction", (_, _) =>
        {
            if (_transactions.CurrentRow is not null)
                _transactions.Rows.Remove(_transactions.CurrentRow);
        });
        var transactionBox = new GroupBox { Text = "Transactions", Dock = DockStyle.Top, Height = 190 };
        transactionBox.Controls.Add(_transactions);
        transactionBox.Controls.Add(transactionButtons);

        var commands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        AddButton(commands, "Open...", (_, _) => OpenWithDialog());
        AddButton(commands, "Save...", (_, _) => SaveWithDialog());
        AddButton(commands, "Calculate", (_, _) => Calculate());
        AddButton(commands, "Reconciliation report", (_, _) => ShowReport(LoanReportType.Reconciliation));
        AddButton(commands, "Payoff statement", (_, _) => ShowReport(LoanReportType.PayoffStatement));
        AddButton(commands, "Register...", (_, _) => ShowRegister());

        // Docking runs from the last control added to the first, so the grid added first takes
        // the room left between the top and bottom bands.
        Controls.Add(_rows);
        Controls.Add(_figures);
        Controls.Add(_status);
        Controls.Add(transactionBox);
        Controls.Add(fields);
        Controls.Add(_message);
        Controls.Add(commands);

        ShowStatus();
    }

    /// <summary>
    /// Set together only by a successful Calculate and cleared together by ShowLoan; ShowReport
    /// reads both.
    /// </summary>
    internal LoanFileData? Loan { get; private set; }
    internal LoanCalculationResult? Result { get; private set; }
    internal string MessageText => _message.Text;
    internal string StatusText => _status.Text;

    internal void Calculate()
    {
        _message.Text = "";
        try
        {
            // Throws FormatException for a number or date that will not parse, and
            // InvalidOperationException if a type label matches no transaction type; both land in
            // the catch below.
            var data = ReadLoan();
            // Checked before the engine runs: on refusal the text is shown, no use is recorded,
            // and Loan and Result keep whatever they held.
            if (!LicenseManager.CanCalculate(data.OriginalPrincipal, out var refusal))
            {
                _message.Text = refusal;
                return;
            }

            // The engine refuses an invalid loan with an InvalidOperationException whose message
            // is shown as it stands; Loan and Result change only after it returns.
            var result = LoanEngine.Calculate(data);
            Loan = data;
            Result = result;
            _rows.DataSource = result.Rows;
            // Decimal columns of the bound rows get a two-place number format; date, text and day
            // columns keep the default.
            foreach (DataGridViewColumn column in _rows.Columns)
                if (column.ValueType == typeof(decimal))
                    column.DefaultCellStyle.Format = "N2";
            _figures.Text =
                "Principal " + result.CurrentPrincipal.ToString("C2") +
                "    Accrued interest " + result.AccruedInterest.ToString("C2") +
                "    Fees due " + result.FeesDue.ToString("C2") +
                "    Payoff fee " + result.PayoffFee.ToString("C2") +
                "    Borrower credit " + result.BorrowerCredit.ToString("C2") + Environment.NewLine +
                "TOTAL PAYOFF " + result.PayoffAmount.ToString("C2") +
                "    Per diem " + result.PerDiemInterest.ToString("C2") +
                "    Total payments " + result.TotalPayments.ToString("C2");
            // A use is counted only once a calculation has succeeded and been shown; refusals and
            // errors return or throw before this line.
            LicenseManager.RecordCalculationUse();
            ShowStatus();
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            _message.Text = ex.Message;
        }
    }

    /// <summary>
    /// Reads every control into a new LoanFileData without range checks, which the engine makes.
    /// Dates are cut to midnight, blank numbers become zero, and the first field that will not
    /// parse throws FormatException naming it.
    /// </summary>
    internal LoanFileData ReadLoan()
    {
        var data = new LoanFileData
        {
            BorrowerName = _borrowerName.Text,
            LoanNumber = _loanNumber.Text,
            LenderName = _lenderName.Text,
            LenderAddress = _lenderAddress.Text,
            LenderPhone = _lenderPhone.Text,
            LoanDate = _loanDate.Value.Date,
            PayoffDate = _payoffDate.Value.Date,
            OriginalPrincipal = ParseNumber(_principal.Text, "Original principal"),
            AnnualRate = ParseNumber(_annualRate.Text, "Annual rate"),
            InterestBasis = (InterestBasis)_interestBasis.SelectedIndex,
            PayoffFee = ParseNumber(_payoffFee.Text, "Payoff fee"),
            Notes = _notes.Text
        };

        // Grid order is kept in Transactions, and the engine applies same-day transactions in this
        // entry order.
        foreach (DataGridViewRow row in _transactions.Rows)
        {
            // Parsed in the current culture, the same culture ShowLoan wrote the short date in.
            if (!DateTime.TryParse(Cell(row, 0), out var date))
                throw new FormatException("Transaction date \"" + Cell(row, 0) + "\" is not a date.");

            data.Transactions.Add(new LoanTransaction
            {
                Date = date.Date,
                Type = TransactionTypes.First(t => LoanEngine.TransactionTypeLabel(t) == Cell(row, 1)),
                Amount = ParseNumber(Cell(row, 2), "Transaction amount"),
                NewRate = ParseNumber(Cell(row, 3), "New rate"),
                Description = Cell(row, 4)
            });
        }

        return data;
    }

    /// <summary>
    /// Fills every field and transaction in from the loan; a result calculated for an earlier loan
    /// is cleared.
    /// </summary>
    internal void ShowLoan(LoanFileData data)
    {
        _borrowerName.Text = data.BorrowerName;
        _loanNumber.Text = data.LoanNumber;
        _lenderName.Text = data.LenderName;
        _lenderAddress.Text = data.LenderAddress;
        _lenderPhone.Text = data.LenderPhone;
        // A DateTimePicker throws for a value below its MinDate, such as a default DateTime;
        // OpenLoan reports that as a file that could not be opened.
        _loanDate.Value = data.LoanDate;
        _payoffDate.Value = data.PayoffDate;
        // Numbers are written in the current culture so that ParseNumber, which reads in that
        // culture, gets the same value back.
        _principal.Text = data.OriginalPrincipal.ToString();
        _annualRate.Text = data.AnnualRate.ToString();
        _interestBasis.SelectedIndex = (int)data.InterestBasis;
        _payoffFee.Text = data.PayoffFee.ToString();
        _notes.Text = data.Notes;

        _transactions.Rows.Clear();
        foreach (var transaction in data.Transactions)
            _transactions.Rows.Add(transaction.Date.ToString("d"), LoanEngine.TransactionTypeLabel(transaction.Type),
                transaction.Amount.ToString(), transaction.NewRate.ToString(), transaction.Description);

        // With these cleared, ShowReport refuses until the loan now shown is calculated.
        Loan = null;
        Result = null;
        _rows.DataSource = null;
        _figures.Text = "";
    }

    /// <summary>
    /// If loading throws, ShowLoan is never reached, so the form keeps the loan it already showed
    /// and only the message changes.
    /// </summary>
    internal void OpenLoan(string path)
    {
        try
        {
            ShowLoan(JsonStorage.Load(path));
            _message.Text = "";
        }
        catch (Exception ex)
        {
            _message.Text = "The loan file could not be opened: " + ex.Message;
        }
    }

    /// <summary>
    /// Saves what the form shows, not the last calculated Loan; a field that fails to parse is
    /// reported as a file that could not be saved.
    /// </summary>
    internal void SaveLoan(string path)
    {
        try
        {
            JsonStorage.Save(path, ReadLoan());
            _message.Text = "";
        }
        catch (Exception ex)
        {
            _message.Text = "The loan file could not be saved: " + ex.Message;
        }
    }

    /// <summary>
    /// Previews the report for the loan and the result of its last successful calculation.
    /// </summary>
    internal void ShowReport(LoanReportType type)
    {
        // Reports use the loan as it was when last calculated, so edits made since then do not
        // appear until Calculate runs again.
        if (Loan is null || Result is null)
        {
            _message.Text = "Calculate the loan first.";
            return;
        }

        _message.Text = "";
        using var service = new ReportPrintService(Loan, Result, type);
        service.ShowPreview(this);
    }

    private void ShowRegister()
    {
        using var dialog = new RegisterForm();
        dialog.ShowDialog(this);
        // Refreshed however the dialog closed, so a registration shows in the status line at once.
        ShowStatus();
    }

    private void OpenWithDialog()
    {
        using var dialog = new OpenFileDialog { Filter = LoanFileFilter };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            OpenLoan(dialog.FileName);
    }

    private void SaveWithDialog()
    {
        using var dialog = new SaveFileDialog { Filter = LoanFileFilter, DefaultExt = "json" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            SaveLoan(dialog.FileName);
    }

    private void ShowStatus()
    {
        var status = LicenseManager.GetStatus();
        // Reads, for example, "Evaluation: 2 of 5 uses" followed by the installation ID.
        _status.Text = (status.Registered ? "Registered" : "Evaluation: " + status.UseCount + " of " + status.UseLimit + " uses") +
            "    Installation ID: " + status.InstallationId;
    }

    private static decimal ParseNumber(string text, string field)
    {
        // An empty field counts as zero, so the engine's own rules speak about it.
        if (string.IsNullOrWhiteSpace(text))
            return 0m;

        // Number allows surrounding spaces, a leading or trailing sign, group separators and a
        // decimal point, plus the currency symbol. In an en-US culture "$1,200.50" therefore reads
        // as 1200.50, while parentheses and exponents are rejected.
        if (!decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowCurrencySymbol, CultureInfo.CurrentCulture, out var value))
            throw new FormatException(field + " \"" + text.Trim() + "\" is not a number.");

        return value;
    }

    /// <summary>
    /// A cell never set holds null and reads as an empty string; other values are trimmed.
    /// </summary>
    private static string Cell(DataGridViewRow row, int index) => row.Cells[index].Value?.ToString()?.Trim() ?? "";

    private static void AddField(TableLayoutPanel table, string leftLabel, Control left, string rightLabel, Control right)
    {
        left.Dock = DockStyle.Fill;
        right.Dock = DockStyle.Fill;
        table.Controls.Add(new Label { Text = leftLabel, AutoSize = true, Anchor = AnchorStyles.Left });
        table.Controls.Add(left);
        table.Controls.Add(new Label { Text = rightLabel, AutoSize = true, Anchor = AnchorStyles.Left });
        table.Controls.Add(right);
    }

    private static void AddButton(Control parent, string text, EventHandler click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += click;
        parent.Controls.Add(button);
    }
}
