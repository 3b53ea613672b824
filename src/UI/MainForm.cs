/*
 * Builds and runs the main window after login. It has two tabs. On the data tab the user picks a
 * section from a list, and its rows appear in a read-only grid. On the report tab the user finds
 * one customer's order items for a date and can save them as a semicolon-separated CSV file. Every
 * data call goes through the shared TableRepository and sits between SetBusy(true) and
 * SetBusy(false). The UserSession decides which sections are listed, whether add, edit and delete
 * exist, and whether the customer filter can be changed. After each write the current section is
 * reloaded.
 */
using System.Data;
using System.Text;
using ComputerSalesApp.Data;
using ComputerSalesApp.Models;
using ComputerSalesApp.Services;

namespace ComputerSalesApp.UI;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Set once in the constructor. Its IsAdmin flag is read again during layout, in SetBusy and
    /// before every write, so the role rules follow the logged-in user for the life of the form.
    /// </summary>
    private readonly UserSession _session;
    /// <summary>
    /// One repository instance serves both tabs: section loads, inserts, updates, deletes and all
    /// report queries.
    /// </summary>
    private readonly TableRepository _repository = new();
    /// <summary>
    /// The sections this user may see, fixed at construction. On Load it becomes the list box's
    /// data source, so its order is the order shown and index 0 is the section opened first.
    /// </summary>
    private readonly List<TableDefinition> _tables;

    private readonly ListBox _tableList = new();
    private readonly DataGridView _dataGrid = new();
    private readonly Button _refreshButton = new();
    private readonly Button _addButton = new();
    private readonly Button _editButton = new();
    private readonly Button _deleteButton = new();
    private readonly Button _logoutButton = new();
    private readonly Label _currentTableLabel = new();
    private readonly Label _userLabel = new();

    /// <summary>
    /// The report controls are fields because LoadReportAsync, ExportReport and SetBusy read and
    /// toggle them after the tab is built.
    /// </summary>
    private readonly ComboBox _reportCustomerCombo = new();
    private readonly DateTimePicker _reportDatePicker = new();
    private readonly ComboBox _reportSortCombo = new();
    private readonly Button _reportFindButton = new();
    private readonly Button _reportExportButton = new();
    private readonly DataGridView _reportGrid = new();
    private readonly Label _reportHintLabel = new();

    /// <summary>
    /// Set to true only by the logout button, just before Close. Whoever showed this form can then
    /// tell a logout apart from the window being closed any other way, which leaves it false.
    /// </summary>
    public bool LogoutRequested { get; private set; }

    /// <summary>
    /// Null when nothing is selected in the list. The load and write methods check for this and
    /// return without doing anything.
    /// </summary>
    private TableDefinition? CurrentTable => _tableList.SelectedItem as TableDefinition;

    public MainForm(UserSession session)
    {
        _session = session;
        // Sections flagged AdminOnly are dropped for non-admin users, so they never reach the list
        // and cannot be opened.
        _tables = TableCatalog.CreateTables(session).Where(t => !t.AdminOnly || session.IsAdmin).ToList();

        Text = "Продажа компьютерной техники";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(1120, 730);
        BackColor = AppTheme.Background;

        // Controls are built here, but loading data is left to the Load event handler.
        BuildUi();
        Load += MainForm_Load;
    }

    private void BuildUi()
    {
        var rootLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            BackColor = AppTheme.Background
        };
        // A fixed 82-pixel header row above a tab row that takes all remaining height.
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(rootLayout);

        var header = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppTheme.Header,
            Padding = new Padding(24, 12, 18, 8)
        };
        rootLayout.Controls.Add(header, 0, 0);

        var title = new Label
        {
            Text = "Продажа компьютерной техники",
            ForeColor = Color.White,
            Font = AppTheme.Bold(17F),
            AutoSize = true,
            Location = new Point(24, 14)
        };

        var role = _session.IsAdmin ? "администратор" : "покупатель";
        _userLabel.Text = $"Пользователь: {_session.Login} | Роль: {role}";
        _userLabel.ForeColor = Color.WhiteSmoke;
        _userLabel.Font = AppTheme.Regular(10F);
        _userLabel.AutoSize = true;
        _userLabel.Location = new Point(26, 48);

        _logoutButton.Text = "Выйти";
        _logoutButton.Width = 120;
        _logoutButton.Height = 36;
        _logoutButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Places the button 18 pixels from the header's right edge. For a 1000-pixel header it
        // lands at x = 1000 - 120 - 18 = 862. The Resize handler below repeats this calculation so
        // the button stays there when the window is resized.
        _logoutButton.Location = new Point(header.Width - _logoutButton.Width - 18, 23);
        AppTheme.StyleSecondaryButton(_logoutButton);
        _logoutButton.Click += (_, _) =>
        {
            // The flag is set before Close so it is already true when the form reports that it has
            // closed.
            LogoutRequested = true;
            Close();
        };

        header.Controls.Add(title);
        header.Controls.Add(_userLabel);
        header.Controls.Add(_logoutButton);
        header.Resize += (_, _) => _logoutButton.Location = new Point(header.Width - _logoutButton.Width - 18, 23);

        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = AppTheme.Regular(10F)
        };
        rootLayout.Controls.Add(tabs, 0, 1);

        var dataTab = new TabPage("Данные") { BackColor = AppTheme.Background };
        var reportTab = new TabPage("Заказы покупателя по дате") { BackColor = AppTheme.Background };

        tabs.TabPages.Add(dataTab);
        tabs.TabPages.Add(reportTab);

        BuildDataTab(dataTab);
        BuildReportTab(reportTab);
    }

    private void BuildDataTab(TabPage tab)
    {
        var split = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 1,
            ColumnCount = 2,
            BackColor = AppTheme.Background,
            Padding = new Padding(0)
        };
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The left column is fixed at 290 pixels for the section list; the grid column gets the
        // rest.
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 290));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tab.Controls.Add(split);

        var menuPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = AppTheme.Surface,
            Padding = new Padding(18, 16, 18, 14),
            MinimumSize = new Size(290, 0)
        };
        split.Controls.Add(menuPanel, 0, 0);

        var menuLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1,
            Padding = new Padding(0),
            BackColor = AppTheme.Surface
        };
        menuLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        menuLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        menuPanel.Controls.Add(menuLayout);

        var sectionLabel = new Label
        {
            Text = "Разделы",
            Dock = DockStyle.Fill,
            Font = AppTheme.Bold(12.5F),
            ForeColor = AppTheme.Text,
            TextAlign = ContentAlignment.MiddleLeft
        };
        menuLayout.Controls.Add(sectionLabel, 0, 0);

        _tableList.Dock = DockStyle.Fill;
        _tableList.Font = AppTheme.Regular(10.5F);
        _tableList.ItemHeight = 24;
        _tableList.BorderStyle = BorderStyle.FixedSingle;
        _tableList.BackColor = Color.White;
        _tableList.ForeColor = AppTheme.Text;
        _tableList.HorizontalScrollbar = false;
        _tableList.IntegralHeight = false;
        // The lambda runs as an async void handler. LoadCurrentTableAsync catches its own
        // exceptions, which keeps a failed load from surfacing as an unhandled exception.
        _tableList.SelectedIndexChanged += async (_, _) => await LoadCurrentTableAsync();
        menuLayout.Controls.Add(_tableList, 0, 1);

        var contentLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            Padding = new Padding(18, 16, 18, 14),
            BackColor = AppTheme.Background
        };
        contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        contentLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        contentLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        split.Controls.Add(contentLayout, 1, 0);

        _currentTableLabel.Text = "Выберите раздел";
        _currentTableLabel.Dock = DockStyle.Fill;
        _currentTableLabel.Font = AppTheme.Bold(14F);
        _currentTableLabel.ForeColor = AppTheme.Text;
        _currentTableLabel.TextAlign = ContentAlignment.MiddleLeft;
        contentLayout.Controls.Add(_currentTableLabel, 0, 0);

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = AppTheme.Background,
            Padding = new Padding(0, 2, 0, 2)
        };
        contentLayout.Controls.Add(buttons, 0, 1);

        // Refresh is the only button with the primary style and just reloads the current section.
        // The other three open the edit dialog or ask to confirm a delete.
        ConfigureButton(_refreshButton, "Обновить", async (_, _) => await LoadCurrentTableAsync(), true);
        ConfigureButton(_addButton, "Добавить", async (_, _) => await AddRecordAsync());
        ConfigureButton(_editButton, "Изменить", async (_, _) => await EditRecordAsync());
        ConfigureButton(_deleteButton, "Удалить", async (_, _) => await DeleteRecordAsync());

        buttons.Controls.AddRange(new Control[] { _refreshButton, _addButton, _editButton, _deleteButton });

        // For non-admin users the write buttons are hidden here. UpdateActionButtons never shows
        // them again, because it returns early for that role. The write methods also check the
        // role themselves through EnsureAdmin.
        if (!_session.IsAdmin)
        {
            _addButton.Visible = false;
            _editButton.Visible = false;
            _deleteButton.Visible = false;
        }

        _dataGrid.Dock = DockStyle.Fill;
        // The grid is read-only with single full-row selection, so GetSelectedRow works with one
        // whole record and all edits go through the dialog.
        _dataGrid.ReadOnly = true;
        _dataGrid.AllowUserToAddRows = false;
        _dataGrid.AllowUserToDeleteRows = false;
        _dataGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _dataGrid.MultiSelect = false;
        AppTheme.StyleGrid(_dataGrid);
        contentLayout.Controls.Add(_dataGrid, 0, 2);
    }

    private void BuildReportTab(TabPage tab)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            ColumnCount = 1,
            Padding = new Padding(18),
            BackColor = AppTheme.Background
        };
        // Rows are a 24-pixel hint line, an 88-pixel filter block of captions above inputs, and
        // the result grid filling the rest.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tab.Controls.Add(layout);

        _reportHintLabel.Dock = DockStyle.Fill;
        _reportHintLabel.ForeColor = AppTheme.Text;
        _reportHintLabel.Font = AppTheme.Regular(9.5F);
        _reportHintLabel.Text = _session.IsAdmin
            ? "Администратор видит заказы любого покупателя."
            : "Покупатель видит только свои заказы.";
        layout.Controls.Add(_reportHintLabel, 0, 0);

        var filters = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 5,
            BackColor = AppTheme.Background
        };
        // Only the customer column is sized by percent, so it takes whatever width the four fixed
        // columns leave.
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160));
        filters.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180));
        layout.Controls.Add(filters, 0, 1);

        AddFilterLabel(filters, "Покупатель", 0);
        AddFilterLabel(filters, "Дата заказа", 1);
        AddFilterLabel(filters, "Сортировка", 2);

        _reportCustomerCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _reportCustomerCombo.Dock = DockStyle.Top;
        _reportCustomerCombo.Font = AppTheme.Regular(10F);
        // Only an admin may pick another customer. For other users the list is disabled and stays
        // on the entry that LoadReportCustomersAsync selects.
        _reportCustomerCombo.Enabled = _session.IsAdmin;
        // Picking a customer moves the date picker to that customer's latest order date when one
        // exists, so the next search starts from that date.
        _reportCustomerCombo.SelectedIndexChanged += async (_, _) => await SetLatestReportDateAsync();
        filters.Controls.Add(_reportCustomerCombo, 0, 1);

        _reportDatePicker.Format = DateTimePickerFormat.Short;
        _reportDatePicker.Dock = DockStyle.Top;
        _reportDatePicker.Font = AppTheme.Regular(10F);
        filters.Controls.Add(_reportDatePicker, 1, 1);

        _reportSortCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _reportSortCombo.Items.AddRange(new object[] { "По возрастанию количества", "По убыванию количества" });
        // Index 0 is ascending and index 1 descending. LoadReportAsync asks for descending order
        // only when index 1 is selected.
        _reportSortCombo.SelectedIndex = 0;
        _reportSortCombo.Dock = DockStyle.Top;
        _reportSortCombo.Font = AppTheme.Regular(10F);
        filters.Controls.Add(_reportSortCombo, 2, 1);

        _reportFindButton.Text = "Найти";
        _reportFindButton.Width = 140;
        _reportFindButton.Height = 32;
        _reportFindButton.Margin = new Padding(8, 0, 0, 0);
        AppTheme.StylePrimaryButton(_reportFindButton);
        _reportFindButton.Click += async (_, _) => await LoadReportAsync();
        filters.Controls.Add(_reportFindButton, 3, 1);

        _reportExportButton.Text = "Сохранить отчёт";
        _reportExportButton.Width = 160;
        _reportExportButton.Height = 32;
        _reportExportButton.Margin = new Padding(8, 0, 0, 0);
        // Export starts disabled and is enabled only after a search returns at least one row.
        _reportExportButton.Enabled = false;
        AppTheme.StyleSecondaryButton(_reportExportButton);
        _reportExportButton.Click += (_, _) => ExportReport();
        filters.Controls.Add(_reportExportButton, 4, 1);

        _reportGrid.Dock = DockStyle.Fill;
        _reportGrid.ReadOnly = true;
        _reportGrid.AllowUserToAddRows = false;
        _reportGrid.AllowUserToDeleteRows = false;
        _reportGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _reportGrid.MultiSelect = false;
        AppTheme.StyleGrid(_reportGrid);
        layout.Controls.Add(_reportGrid, 0, 2);
    }

    /// <summary>
    /// Puts a caption in row 0 of the filter grid, above the input in the same column of row 1.
    /// </summary>
    private static void AddFilterLabel(TableLayoutPanel filters, string text, int column)
    {
        filters.Controls.Add(new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft,
            ForeColor = AppTheme.Text,
            Font = AppTheme.Regular(10F)
        }, column, 0);
    }

    /// <summary>
    /// Gives the four data-tab buttons one size and margin and wires the click handler. With
    /// primary set the button gets the accent style, otherwise the secondary one.
    /// </summary>
    private static void ConfigureButton(Button button, string text, EventHandler onClick, bool primary = false)
    {
        button.Text = text;
        button.Width = 135;
        button.Height = 36;
        button.Margin = new Padding(0, 5, 10, 5);
        if (primary)
        {
            AppTheme.StylePrimaryButton(button);
        }
        else
        {
            AppTheme.StyleSecondaryButton(button);
        }

        button.Click += onClick;
    }

    /// <summary>
    /// This is async void because it is an event handler. Nothing awaits it, so its try/catch is
    /// what reports any startup failure.
    /// </summary>
    private async void MainForm_Load(object? sender, EventArgs e)
    {
        try
        {
            // Binding the list and then setting index 0 leaves the first section selected, and the
            // list's SelectedIndexChanged handler loads it. With no sections nothing is selected
            // and the grid stays empty.
            _tableList.DataSource = _tables;
            if (_tables.Count > 0)
            {
                _tableList.SelectedIndex = 0;
            }

            // Report customers load after the section list. That call also sets the report date
            // for the first customer.
            await LoadReportCustomersAsync();
        }
        catch (Exception ex)
        {
            ErrorHandler.Show("Ошибка запуска", "Не удалось загрузить начальные данные приложения.", ex);
        }
    }

    private async Task LoadCurrentTableAsync()
    {
        // The section is read once, so the label, the headers and the error text all refer to the
        // same section even across the await.
        var table = CurrentTable;
        if (table is null)
        {
            return;
        }

        SetBusy(true);
        try
        {
            _currentTableLabel.Text = table.DisplayName;
            // The returned DataTable replaces the grid's source. ApplyGridSettings then renames
            // the headers and hides columns using this section's definition.
            var data = await _repository.LoadTableAsync(table);
            _dataGrid.DataSource = data;
            ApplyGridSettings(_dataGrid, table.Headers, table.HiddenColumns);
            // Refreshes the write buttons' visibility for the new section; for admins a read-only
            // section hides them.
            UpdateActionButtons();
        }
        catch (Exception ex)
        {
            ErrorHandler.Show("Ошибка загрузки", $"Не удалось загрузить раздел \"{table.DisplayName}\".", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task AddRecordAsync()
    {
        // The role is checked again even though the buttons are hidden for non-admins. A non-admin
        // gets a warning and nothing is written.
        if (!EnsureAdmin())
        {
            return;
        }

        var table = CurrentTable;
        // Read-only sections and an empty selection are ignored without a message.
        if (table is null || table.ReadOnly)
        {
            return;
        }

        // Passing null instead of a row opens the dialog for a new record. Any result other than
        // OK, such as cancelling or closing the dialog, writes nothing.
        using var form = new EditRecordForm(table, null);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // The dialog's Values go to the repository. The section is then reloaded, so the grid
            // shows the rows as they are now stored.
            await _repository.InsertAsync(table, form.Values);
            await LoadCurrentTableAsync();
        }
        catch (Exception ex)
        {
            ErrorHandler.Show("Ошибка добавления", $"Не удалось добавить запись в раздел \"{table.DisplayName}\".", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task EditRecordAsync()
    {
        if (!EnsureAdmin())
        {
            return;
        }

        var table = CurrentTable;
        if (table is null || table.ReadOnly)
        {
            return;
        }

        // GetSelectedRow shows its own warning when no row is current, so this method only needs
        // to return.
        var row = GetSelectedRow();
        if (table is null || row is null)
        {
            return;
        }

        // Unlike the add path, the selected row is passed to the dialog.
        using var form = new EditRecordForm(table, row);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // The key is read from the section's IdColumn and converted to int. A value that
            // cannot be converted throws, and the catch below reports it as a failed change.
            var id = Convert.ToInt32(row[table.IdColumn]);
            await _repository.UpdateAsync(table, id, form.Values);
            await LoadCurrentTableAsync();
        }
        catch (Exception ex)
        {
            ErrorHandler.Show("Ошибка изменения", $"Не удалось изменить запись в разделе \"{table.DisplayName}\".", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task DeleteRecordAsync()
    {
        if (!EnsureAdmin())
        {
            return;
        }

        var table = CurrentTable;
        if (table is null || table.ReadOnly)
        {
            return;
        }

        var row = GetSelectedRow();
        if (table is null || row is null)
        {
            return;
        }

        // Deleting needs explicit confirmation. The message warns that the database refuses to
        // delete a record other tables still reference; that refusal arrives as an exception and
        // is reported by the catch below.
        if (!ErrorHandler.Confirm("Удалить выбранную запись? Если она связана с другими таблицами, база данных не позволит удалить её."))
        {
            return;
        }

        SetBusy(true);
        try
        {
            // Same key lookup as in EditRecordAsync: the value in the section's IdColumn,
            // converted to int.
            var id = Convert.ToInt32(row[table.IdColumn]);
            await _repository.DeleteAsync(table, id);
            await LoadCurrentTableAsync();
        }
        catch (Exception ex)
        {
            ErrorHandler.Show("Ошибка удаления", $"Не удалось удалить запись из раздела \"{table.DisplayName}\".", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task LoadReportCustomersAsync()
    {
        // The repository receives the whole session and returns rows with id and text columns.
        // Rows without an id column, or with a null id, are skipped.
        var table = await _repository.LoadCustomersForReportAsync(_session);
        var items = table.Rows.Cast<DataRow>()
            .Where(row => row.Table.Columns.Contains("id") && row["id"] != DBNull.Value)
            .Select(row => new ComboItem
            {
                Id = Convert.ToInt32(row["id"]),
                Text = Convert.ToString(row["text"]) ?? string.Empty
            })
            .ToList();

        // ValueMember and DisplayMember are set before DataSource, so the binding uses the
        // ComboItem properties from the start.
        _reportCustomerCombo.ValueMember = "Id";
        _reportCustomerCombo.DisplayMember = "Text";
        _reportCustomerCombo.DataSource = items;
        // Applied again after binding, so a non-admin still cannot change the customer.
        _reportCustomerCombo.Enabled = _session.IsAdmin;

        // With no customers the hint explains why, using a different message for each role. The
        // report grid is cleared to an empty table and no date lookup happens.
        if (items.Count == 0)
        {
            _reportHintLabel.Text = _session.IsAdmin
                ? "В таблице покупателей нет записей. Добавьте покупателя, чтобы искать заказы."
                : "Для этого пользователя не указан покупатель. Проверьте поле customer_id в app_users.";
            _reportGrid.DataSource = new DataTable();
            return;
        }

        // Selecting index 0 and then calling SetLatestReportDateAsync directly sets the date even
        // if the index was already 0 and no change event fires.
        _reportCustomerCombo.SelectedIndex = 0;
        await SetLatestReportDateAsync();
    }

    private async Task SetLatestReportDateAsync()
    {
        // showMessage is false because this runs on selection changes, where a missing customer
        // should not pop up a warning.
        var customerId = GetSelectedReportCustomerId(showMessage: false);
        if (customerId is null)
        {
            return;
        }

        var latestDate = await _repository.LoadLatestOrderDateAsync(customerId.Value);
        // A customer with no orders yields null, which leaves the date picker unchanged.
        if (latestDate is not null)
        {
            _reportDatePicker.Value = latestDate.Value;
        }
    }

    /// <summary>
    /// Tries three ways to get the id: the bound ComboItem with a non-null Id, then a SelectedValue
    /// that is already an int, then a SelectedValue whose text parses as an int, so "42" gives 42.
    /// Returns null when none applies, warning the user first if showMessage is true.
    /// </summary>
    private int? GetSelectedReportCustomerId(bool showMessage)
    {
        if (_reportCustomerCombo.SelectedItem is ComboItem { Id: not null } item)
        {
            return item.Id.Value;
        }

        if (_reportCustomerCombo.SelectedValue is int idValue)
        {
            return idValue;
        }

        if (_reportCustomerCombo.SelectedValue is not null && int.TryParse(Convert.ToString(_reportCustomerCombo.SelectedValue), out var parsedId))
        {
            return parsedId;
        }

        if (showMessage)
        {
            MessageBox.Show("Выберите покупателя.", "Поиск заказов", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        return null;
    }

    private async Task LoadReportAsync()
    {
        var customerId = GetSelectedReportCustomerId(showMessage: true);
        if (customerId is null)
        {
            return;
        }

        SetBusy(true);
        try
        {
            // Index 1 in the sort list means descending by quantity.
            var descending = _reportSortCombo.SelectedIndex == 1;
            // Only the date part of the picker's value is sent, so its time of day does not affect
            // which orders match.
            var report = await _repository.LoadCustomerOrderItemsAsync(_session, customerId.Value, _reportDatePicker.Value.Date, descending);
            _reportGrid.DataSource = report;
            // Export is enabled only when the report has rows. SetBusy(false) in the finally block
            // applies the same rule again.
            _reportExportButton.Enabled = report.Rows.Count > 0;

            // A fixed header map keyed by the query's column names, plus an empty hidden set, so
            // every returned column is shown. Columns missing from the map keep their own names as
            // captions.
            ApplyGridSettings(_reportGrid, new Dictionary<string, string>
            {
                ["order_id"] = "№ заказа",
                ["order_date"] = "Дата заказа",
                ["customer_full_name"] = "Покупатель",
                ["employee_full_name"] = "Сотрудник",
                ["product_name"] = "Товар",
                ["manufacturer"] = "Изготовитель",
                ["quantity"] = "Количество",
                ["unit_price"] = "Цена за единицу",
                ["item_total"] = "Сумма",
                ["status"] = "Статус"
            }, new HashSet<string>());

            // An empty result still replaces the grid's source, so an older report is not left on
            // screen next to the message.
            if (report.Rows.Count == 0)
            {
                MessageBox.Show("За выбранную дату заказов не найдено.", "Поиск заказов", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        catch (Exception ex)
        {
            ErrorHandler.Show("Ошибка поиска", "Не удалось получить сведения о заказах покупателя за указанную дату.", ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void ExportReport()
    {
        // Values are read from the DataTable behind the grid, not from the grid cells. Export is
        // refused when there is no table or it has no rows.
        if (_reportGrid.DataSource is not DataTable dataTable || dataTable.Rows.Count == 0)
        {
            MessageBox.Show("Сначала сформируйте отчёт.", "Сохранение отчёта", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The suggested file name carries the current local date and time in yyyyMMdd_HHmm form,
        // so exports made in different minutes get different names.
        using var dialog = new SaveFileDialog
        {
            Title = "Сохранить отчёт",
            Filter = "CSV-файл (*.csv)|*.csv",
            FileName = $"orders_report_{DateTime.Now:yyyyMMdd_HHmm}.csv"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // Only visible columns go into the file, in the order the user currently sees them.
            var columns = _reportGrid.Columns.Cast<DataGridViewColumn>()
                .Where(c => c.Visible)
                .OrderBy(c => c.DisplayIndex)
                .ToList();
            var lines = new List<string>();

            // The first line uses the grid's header texts, so the file carries the displayed
            // captions rather than database column names.
            lines.Add(string.Join(";", columns.Select(c => EscapeCsv(c.HeaderText))));

            foreach (DataRow row in dataTable.Rows)
            {
                var values = columns.Select(column =>
                {
                    // Cells are looked up in the DataTable by the grid column's name. A grid
                    // column with no matching table column gives an empty field, and DBNull also
                    // becomes empty.
                    var cell = row.Table.Columns.Contains(column.Name) ? row[column.Name] : string.Empty;
                    var text = cell is DBNull ? string.Empty : Convert.ToString(cell) ?? string.Empty;
                    return EscapeCsv(text);
                });
                lines.Add(string.Join(";", values));
            }

            // Written as UTF-8 with a byte order mark, so programs that check for the mark read
            // the non-ASCII headers and values correctly.
            File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            MessageBox.Show("Отчёт сохранён.", "Сохранение отчёта", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            ErrorHandler.Show("Ошибка сохранения отчёта", "Не удалось сохранить отчётный CSV-файл.", ex);
        }
    }

    /// <summary>
    /// Every field is quoted and each inner quote is doubled, so semicolons and quotes inside a
    /// value stay in one field. For example, 17" screen becomes "17"" screen".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        var escaped = value.Replace("\"", "\"\"");
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// Returns the bound DataRowView of the grid's current row. When there is none, for example
    /// when the section has no rows, it shows a warning and returns null.
    /// </summary>
    private DataRowView? GetSelectedRow()
    {
        if (_dataGrid.CurrentRow?.DataBoundItem is DataRowView rowView)
        {
            return rowView;
        }

        MessageBox.Show("Выберите запись в таблице.", "Выбор записи", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return null;
    }

    /// <summary>
    /// Returns true for admins. Anyone else sees an access warning and gets false, so callers
    /// simply return.
    /// </summary>
    private bool EnsureAdmin()
    {
        if (_session.IsAdmin)
        {
            return true;
        }

        MessageBox.Show(
            "Изменять данные может только администратор.",
            "Ограничение доступа",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Runs after the grid has columns. It resets the grid to read-only single-row selection and
    /// renames columns found in headers that have a non-blank caption. It hides the names in
    /// hiddenColumns. Each visible column gets a minimum width of 8 pixels per header character,
    /// but at least 95. A 10-character header gets max(95, 80) = 95, a 15-character one gets 120.
    /// It does nothing when the grid has no columns.
    /// </summary>
    private static void ApplyGridSettings(
        DataGridView grid,
        Dictionary<string, string> headers,
        HashSet<string> hiddenColumns)
    {
        if (grid is null || grid.Columns.Count == 0)
        {
            return;
        }

        headers ??= new Dictionary<string, string>();
        hiddenColumns ??= new HashSet<string>();

        grid.AutoGenerateColumns = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.ReadOnly = true;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        AppTheme.StyleGrid(grid);

        foreach (DataGridViewColumn column in grid.Columns)
        {
            if (column is null)
            {
                continue;
            }

            var columnName = column.Name ?? string.Empty;
            if (headers.TryGetValue(columnName, out var header) && !string.IsNullOrWhiteSpace(header))
            {
                column.HeaderText = header;
            }

            var shouldHide = hiddenColumns.Contains(columnName);
            column.Visible = !shouldHide;
            if (!shouldHide)
            {
                var headerText = string.IsNullOrWhiteSpace(column.HeaderText) ? columnName : column.HeaderText;
                column.MinimumWidth = Math.Max(95, headerText.Length * 8);
            }
        }
    }

    /// <summary>
    /// Changes only visibility, and only for admins; for other users the buttons stay hidden from
    /// BuildDataTab onward. A null selection counts as not editable.
    /// </summary>
    private void UpdateActionButtons()
    {
        if (!_session.IsAdmin)
        {
            return;
        }

        var editable = CurrentTable is { ReadOnly: false };
        _addButton.Visible = editable;
        _editButton.Visible = editable;
        _deleteButton.Visible = editable;
    }

    /// <summary>
    /// Disables everything that could start another request or close the form. Some controls are
    /// not simply re-enabled: each comes back only when its own condition holds. Export needs
    /// report rows, the customer list needs an admin and loaded items, and the write buttons need
    /// an admin on an editable section.
    /// </summary>
    private void SetBusy(bool busy)
    {
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        _refreshButton.Enabled = !busy;
        _tableList.Enabled = !busy;
        _reportFindButton.Enabled = !busy;
        _reportExportButton.Enabled = !busy && _reportGrid.DataSource is DataTable table && table.Rows.Count > 0;
        _reportCustomerCombo.Enabled = !busy && _session.IsAdmin && _reportCustomerCombo.Items.Count > 0;
        _reportDatePicker.Enabled = !busy;
        _reportSortCombo.Enabled = !busy;
        _logoutButton.Enabled = !busy;

        // The write buttons' enabled state is set only for admins; for other users they are hidden
        // and never clicked.
        if (_session.IsAdmin)
        {
            var editable = !busy && CurrentTable is { ReadOnly: false };
            _addButton.Enabled = editable;
            _editButton.Enabled = editable;
            _deleteButton.Enabled = editable;
        }
    }
}
