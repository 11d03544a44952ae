/*
 * Shows a full-screen, borderless dialog for creating a customer or editing the one passed in,
 * with the field values copied from that customer. The NIF can be checked through the manager's
 * async validation, which reports in a status label and may fill in the name. Saving sends the
 * fields to the manager. The result is exposed as SavedCustomer, and the dialog closes with
 * DialogResult.OK. Escape, FECHAR and CANCELAR close the form without setting either.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class CustomerEditForm : Form
{
	private readonly AccessErpCustomerManager _manager;
	private readonly ErpUserSession _user;
	/// <summary>
	/// Zero marks a new customer. The value is passed to Save as the id and also picks the titles
	/// and whether validation may fill the name.
	/// </summary>
	private readonly int _customerId;
	private readonly TextBox _name = Input();
	private readonly TextBox _taxId = Input();
	private readonly TextBox _phone = Input();
	private readonly TextBox _email = Input();
	private readonly TextBox _address = Input(multiline: true);
	private readonly Label _validation = Theme.Label("O NIF pode ser validado antes de guardar.", 9f, FontStyle.Bold, Theme.Muted);

	public CustomerEditForm(AccessErpCustomerManager manager, ErpUserSession user, ErpCustomer? customer = null)
	{
		_manager = manager;
		_user = user;
		_customerId = customer?.Id ?? 0;
		Text = _customerId == 0 ? "Novo cliente" : "Alterar cliente";
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		// These are only the initial bounds. The Shown handler resizes the form to its owner's
		// bounds, or else to the screen that holds the form.
		Bounds = Screen.PrimaryScreen?.Bounds ?? new Rectangle(0, 0, 1024, 768);
		MinimumSize = new Size(1024, 768);
		BackColor = Theme.Background;
		// KeyPreview lets the form's KeyDown handler see Escape even while a text box has focus.
		KeyPreview = true;
		BuildLayout();
		// The visual system is applied only after BuildLayout, so every control already exists at
		// that point.
		PosFormVisualSystem.Apply(this);
		if (customer is not null)
		{
			_name.Text = customer.Name;
			_taxId.Text = customer.TaxId;
			_phone.Text = customer.Phone;
			_email.Text = customer.Email;
			_address.Text = customer.Address;
		}
		Shown += (_, _) =>
		{
			Bounds = Owner?.Bounds ?? Screen.FromControl(this).Bounds;
			_name.Focus();
		};
		KeyDown += (_, e) =>
		{
			if (e.KeyCode == Keys.Escape) Close();
		};
	}

	/// <summary>
	/// This is set only after Save returns without throwing. It stays null when the form is closed
	/// any other way.
	/// </summary>
	public ErpCustomer? SavedCustomer { get; private set; }

	private void BuildLayout()
	{
		var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Theme.Navy, Padding = new Padding(24, 11, 20, 11) };
		header.Controls.Add(new Label { Dock = DockStyle.Fill, Text = _customerId == 0 ? "NOVO CLIENTE" : "ALTERAR CLIENTE", TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White, Font = new Font("Segoe UI", 17f, FontStyle.Bold) });
		var close = Theme.Button("FECHAR", Theme.Red, 48);
		close.Dock = DockStyle.Right;
		close.Width = 120;
		close.Click += (_, _) => Close();
		header.Controls.Add(close);

		var card = new Panel { Width = 760, Height = 570, BackColor = Theme.Surface, Padding = new Padding(30) };
		var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 7 };
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
		table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
		// Rows 0 to 3 are 62 px high, and row 4 (MORADA) is 106 px to fit the multiline box. Row 5
		// holds the validation button and label, and row 6 takes the rest for the action buttons.
		for (var i = 0; i < 5; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 4 ? 106 : 62));
		table.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
		table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		AddField(table, 0, "NOME *", _name); AddField(table, 1, "NIF", _taxId); AddField(table, 2, "TELEFONE", _phone); AddField(table, 3, "EMAIL", _email); AddField(table, 4, "MORADA", _address);
		_validation.Dock = DockStyle.Fill; _validation.TextAlign = ContentAlignment.MiddleLeft;
		table.Controls.Add(_validation, 1, 5);
		var validate = Theme.Button("VALIDAR NIF", Theme.Blue, 52);
		validate.Dock = DockStyle.Fill; validate.Margin = new Padding(4);
		validate.Click += async (_, _) => await ValidateTaxIdAsync();
		table.Controls.Add(validate, 0, 5);
		var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(0, 12, 0, 0) };
		actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
		var cancel = Theme.Button("CANCELAR", Theme.NavySoft, 64);
		cancel.Dock = DockStyle.Fill; cancel.Click += (_, _) => Close();
		var save = Theme.Button("GUARDAR CLIENTE", Theme.Orange, 64);
		save.Dock = DockStyle.Fill; save.Click += (_, _) => SaveCustomer();
		actions.Controls.Add(cancel, 0, 0); actions.Controls.Add(save, 1, 0);
		table.Controls.Add(actions, 0, 6); table.SetColumnSpan(actions, 2);
		card.Controls.Add(table);
		var host = new Panel { Dock = DockStyle.Fill };
		host.Controls.Add(card);
		// Centres the card and clamps each offset to at least 12 px. For example, a host 1024 wide
		// gives (1024-760)/2 = 132, while a host 700 wide gives -30, which is raised to 12.
		host.Resize += (_, _) => card.Location = new Point(Math.Max(12, (host.ClientSize.Width - card.Width) / 2), Math.Max(12, (host.ClientSize.Height - card.Height) / 2));
		// The header is added after the Fill host, so WinForms docks it first at the top and the
		// host fills only the space left below it.
		Controls.Add(host); Controls.Add(header);
	}

	private async Task ValidateTaxIdAsync()
	{
		if (string.IsNullOrWhiteSpace(_taxId.Text)) { _validation.Text = "Informe o NIF."; return; }
		try
		{
			ErpTaxIdResult result;
			// The using block removes the overlay whether the awaited validation completes or
			// throws.
			using (PosWaitOverlay.Show(this, "A validar o NIF…")) result = await _manager.ValidateTaxIdAsync(_taxId.Text);
			_validation.Text = result.Message;
			_validation.ForeColor = result.Valid ? Theme.Green : Theme.Red;
			// The name is auto-filled only for a new customer whose name box is still blank and
			// only when the service returned a name, so typed or existing names are never
			// overwritten.
			if (result.Valid && _customerId == 0 && _name.Text.Trim().Length == 0 && result.Name.Length > 0) _name.Text = result.Name;
		}
		catch (Exception exception)
		{
			// On failure the status label keeps its previous text and colour.
			PosMessageBox.Show(this, exception.Message, "Validação fiscal", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}
	}

	private void SaveCustomer()
	{
		try
		{
			using (PosWaitOverlay.Show(this, "A guardar o cliente no Zenvitor ERP…"))
			{
				// Save runs synchronously under the overlay. If it throws, the form stays open
				// with the entered data, and DialogResult is not set.
				SavedCustomer = _manager.Save(new(_customerId, _name.Text, _taxId.Text, _phone.Text, _email.Text, _address.Text), _user);
				DialogResult = DialogResult.OK;
				Close();
			}
		}
		catch (Exception exception) { PosMessageBox.Show(this, exception.Message, "Cliente", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
	}

	private static void AddField(TableLayoutPanel table, int row, string caption, Control input)
	{
		var label = Theme.Label(caption, 10f, FontStyle.Bold, Theme.Muted);
		label.Dock = DockStyle.Fill; label.TextAlign = ContentAlignment.MiddleLeft;
		input.Dock = DockStyle.Fill; input.Margin = new Padding(4, 7, 4, 7);
		table.Controls.Add(label, 0, row); table.Controls.Add(input, 1, row);
	}

	/// <summary>
	/// Only the address field is multiline, and it gets a vertical scroll bar for long text.
	/// </summary>
	private static TextBox Input(bool multiline = false) => new()
	{
		Font = new Font("Segoe UI", 13f),
		Multiline = multiline,
		ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None
	};
}
