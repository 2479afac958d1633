/*
 * A warning strip docked at the top, with a coloured left edge, a wrapping message and two small
 * buttons whose clicks are raised as events. The card's height follows its message: setting
 * Message or resizing the card measures the text again at the current width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObteVio.Demo.V3.Panel;

public class WarningCard : UserControl
{
	private System.Windows.Forms.Panel _iconPanel;

	private Label _messageLabel;

	private Button _actionButton;

	private Button _cancelButton;

	public string Message
	{
		get
		{
			return _messageLabel.Text;
		}
		set
		{
			_messageLabel.Text = value;
			RecalculateHeight();
		}
	}

	public string ActionButtonText
	{
		get
		{
			return _actionButton.Text;
		}
		set
		{
			_actionButton.Text = value;
		}
	}

	/// <summary>
	/// Read back from BackColor, so it is true only while the reddish destructive tint is set. The
	/// setter also recolours the edge strip.
	/// </summary>
	public bool IsDestructive
	{
		get
		{
			return BackColor == Color.FromArgb(255, 243, 243);
		}
		set
		{
			BackColor = (value ? Color.FromArgb(255, 243, 243) : Color.FromArgb(255, 249, 230));
			_iconPanel.BackColor = (value ? DemoPanelControl.ErrorBorder : DemoPanelControl.WarningBorder);
		}
	}

	public event EventHandler ActionClicked;

	public event EventHandler CancelClicked;

	public WarningCard()
	{
		InitializeLayout();
	}

	private void InitializeLayout()
	{
		base.Dock = DockStyle.Top;
		base.Height = 60;
		BackColor = Color.FromArgb(255, 249, 230);
		base.Padding = new Padding(0, 4, 0, 4);
		_iconPanel = new System.Windows.Forms.Panel
		{
			Dock = DockStyle.Left,
			Width = 4,
			BackColor = DemoPanelControl.WarningBorder
		};
		Controls.Add(_iconPanel);
		_messageLabel = new Label
		{
			Text = "",
			Font = new Font("Segoe UI", 9f),
			ForeColor = DemoPanelControl.TextPrimary,
			Location = new Point(16, 8),
			AutoSize = false
		};
		Controls.Add(_messageLabel);
		FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel
		{
			Dock = DockStyle.Bottom,
			Height = 30,
			FlowDirection = FlowDirection.RightToLeft,
			Padding = new Padding(8, 0, 8, 0),
			BackColor = Color.Transparent
		};
		// The button row flows right to left, so this first-added button sits at the far right,
		// with the action button to its left.
		_cancelButton = new Button
		{
			Text = "Go Back",
			Size = new Size(70, 24),
			FlatStyle = FlatStyle.Flat,
			ForeColor = DemoPanelControl.TextSecondary,
			Font = new Font("Segoe UI", 8f)
		};
		_cancelButton.FlatAppearance.BorderColor = DemoPanelControl.CardBorder;
		_cancelButton.Click += delegate
		{
			this.CancelClicked?.Invoke(this, EventArgs.Empty);
		};
		flowLayoutPanel.Controls.Add(_cancelButton);
		_actionButton = new Button
		{
			Text = "Continue",
			Size = new Size(90, 24),
			FlatStyle = FlatStyle.Flat,
			ForeColor = DemoPanelControl.TextSecondary,
			Font = new Font("Segoe UI", 8f)
		};
		_actionButton.FlatAppearance.BorderColor = DemoPanelControl.CardBorder;
		_actionButton.Click += delegate
		{
			this.ActionClicked?.Invoke(this, EventArgs.Empty);
		};
		flowLayoutPanel.Controls.Add(_actionButton);
		Controls.Add(flowLayoutPanel);
		base.Resize += delegate
		{
			RecalculateHeight();
		};
	}

	/// <summary>
	/// Wraps the label to the card width minus 24 (at least 80) and sizes the card to fit. The
	/// extra 46 pixels covers the 8-pixel label offset, the 30-pixel button row and 4+4 pixels of
	/// padding. Before a window handle exists, it measures with TextRenderer instead of
	/// PreferredHeight. Example: a width of 324 wraps at 300, and 34 pixels of text gives a height
	/// of 80; the height never goes below 60.
	/// </summary>
	private void RecalculateHeight()
	{
		// Returns early if called before the label has been created.
		if (_messageLabel == null)
		{
			return;
		}
		int wrapWidth = Math.Max(base.Width - 24, 80);
		if (wrapWidth < 80)
		{
			wrapWidth = 300;
		}
		_messageLabel.MaximumSize = new Size(wrapWidth, 0);
		_messageLabel.AutoSize = true;
		int textHeight;
		if (base.IsHandleCreated)
		{
			textHeight = _messageLabel.PreferredHeight;
		}
		else
		{
			Size proposedSize = new Size(wrapWidth, int.MaxValue);
			textHeight = TextRenderer.MeasureText(_messageLabel.Text, _messageLabel.Font, proposedSize, TextFormatFlags.WordBreak).Height;
		}
		base.Height = Math.Max(textHeight + 46, 60);
	}
}
