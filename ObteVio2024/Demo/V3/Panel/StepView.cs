/*
 * Renders one tutorial step in the panel: a step counter, a title, a scrolling explanation,
 * optional collapsible details and one or two buttons pinned to the bottom right. ShowStep fills
 * every control from the module and step and then calls LayoutControls, which places the controls
 * top to bottom from the current client size. Resizing the view or toggling the details runs that
 * layout again. Button clicks are passed out as events for the host to act on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ObteVio.Commands;
using ObteVio.Demo.Steps;
using ObteVio.Demo.V3.Drawing;
using ObteVio.Demo.V3.Modules;

namespace ObteVio.Demo.V3.Panel;

public class StepView : UserControl
{
	private Label _stepIndicator;

	private Label _titleLabel;

	private TextBox _explanationBox;

	private TextBox _detailsBox;

	private Button _primaryButton;

	private Button _secondaryButton;

	private LinkLabel _detailsToggle;

	/// <summary>
	/// Set by ShowStep; until then the Resize handler skips layout.
	/// </summary>
	private IDemoModule _module;

	private IDemoStep _step;

	public event EventHandler PrimaryActionClicked;

	public event EventHandler SecondaryActionClicked;

	public StepView()
	{
		InitializeLayout();
	}

	private void InitializeLayout()
	{
		base.Dock = DockStyle.Fill;
		base.BackColor = Color.White;
		_stepIndicator = new Label
		{
			Location = new Point(20, 12),
			Size = new Size(400, 18),
			Font = new Font("Segoe UI", 9f),
			ForeColor = DemoPanelControl.TextSecondary
		};
		Controls.Add(_stepIndicator);
		_titleLabel = new Label
		{
			Location = new Point(20, 34),
			Font = new Font("Segoe UI", 14f, FontStyle.Bold),
			ForeColor = DemoPanelControl.TextPrimary,
			AutoSize = true,
			MaximumSize = new Size(0, 0)
		};
		Controls.Add(_titleLabel);
		_explanationBox = new TextBox
		{
			Location = new Point(20, 68),
			Multiline = true,
			ReadOnly = true,
			BorderStyle = BorderStyle.None,
			BackColor = Color.White,
			Font = new Font("Segoe UI", 10f),
			ForeColor = DemoPanelControl.TextPrimary,
			ScrollBars = ScrollBars.Vertical
		};
		Controls.Add(_explanationBox);
		_detailsBox = new TextBox
		{
			Multiline = true,
			ReadOnly = true,
			BorderStyle = BorderStyle.FixedSingle,
			BackColor = DemoPanelControl.SubtleGray,
			Font = new Font("Segoe UI", 9f),
			ForeColor = DemoPanelControl.TextSecondary,
			Visible = false,
			ScrollBars = ScrollBars.Vertical
		};
		Controls.Add(_detailsBox);
		_detailsToggle = new LinkLabel
		{
			Text = "More details...",
			Font = new Font("Segoe UI", 9f),
			LinkColor = DemoPanelControl.BrandBlue,
			ActiveLinkColor = DemoPanelControl.BrandBlueHover,
			AutoSize = true,
			Visible = false
		};
		// Shows or hides the details box and changes the link text, then lays the view out again
		// because the explanation box shrinks or grows by the height of the details.
		_detailsToggle.LinkClicked += delegate
		{
			_detailsBox.Visible = !_detailsBox.Visible;
			_detailsToggle.Text = (_detailsBox.Visible ? "Hide details" : "More details...");
			LayoutControls();
		};
		Controls.Add(_detailsToggle);
		_primaryButton = new Button
		{
			Size = new Size(200, 38),
			FlatStyle = FlatStyle.Flat,
			BackColor = DemoPanelControl.BrandBlue,
			ForeColor = Color.White,
			Font = new Font("Segoe UI", 10f, FontStyle.Bold),
			Cursor = Cursors.Hand
		};
		_primaryButton.FlatAppearance.BorderSize = 0;
		_primaryButton.Click += delegate
		{
			this.PrimaryActionClicked?.Invoke(this, EventArgs.Empty);
		};
		_primaryButton.MouseEnter += delegate
		{
			_primaryButton.BackColor = DemoPanelControl.BrandBlueHover;
		};
		_primaryButton.MouseLeave += delegate
		{
			_primaryButton.BackColor = DemoPanelControl.BrandBlue;
		};
		Controls.Add(_primaryButton);
		_secondaryButton = new Button
		{
			Size = new Size(120, 38),
			FlatStyle = FlatStyle.Flat,
			ForeColor = DemoPanelControl.TextSecondary,
			Font = new Font("Segoe UI", 9.5f),
			Cursor = Cursors.Hand,
			Visible = false
		};
		_secondaryButton.FlatAppearance.BorderColor = DemoPanelControl.CardBorder;
		_secondaryButton.Click += delegate
		{
			this.SecondaryActionClicked?.Invoke(this, EventArgs.Empty);
		};
		Controls.Add(_secondaryButton);
		// Layout waits for the first ShowStep, so an empty view is never positioned.
		base.Resize += delegate
		{
			if (_step != null)
			{
				LayoutControls();
			}
		};
	}

	/// <summary>
	/// Builds the explanation from up to three parts: the module's concept text (only on the first
	/// step, and only when concept cards are on), the step's own text, and the real-world context
	/// (only on the last step). A module with one step gets all three. The details box is collapsed
	/// again on every call.
	/// </summary>
	public void ShowStep(IDemoModule module, IDemoStep step, int stepIndex, DemoStepType stepType, DemoStateV3 state)
	{
		_module = module;
		_step = step;
		_stepIndicator.Text = $"{module.Title} - Step {stepIndex + 1} of {module.TotalSteps}";
		_titleLabel.Text = step.Title;
		string text = "";
		if (state.ShowConceptCards && stepIndex == 0 && !string.IsNullOrEmpty(module.ConceptExplanation))
		{
			text = module.ConceptExplanation + "\r\n\r\n───\r\n\r\n";
		}
		text += NormalizeLineEndings(step.Explanation ?? "");
		if (!string.IsNullOrEmpty(module.RealWorldContext) && stepIndex == module.TotalSteps - 1)
		{
			text = text + "\r\n\r\n───\r\n\r\nIn a real project:\r\n" + NormalizeLineEndings(module.RealWorldContext);
		}
		_explanationBox.Text = text;
		bool hasDetails = !string.IsNullOrEmpty(step.DetailedHelp);
		_detailsBox.Text = (hasDetails ? NormalizeLineEndings(step.DetailedHelp) : "");
		_detailsBox.Visible = false;
		_detailsToggle.Text = "More details...";
		_detailsToggle.Visible = hasDetails;
		_primaryButton.Text = step.PrimaryButtonLabel ?? "Continue";
		_primaryButton.Visible = true;
		// The secondary button shows when the step asks for it or when the step type is Optional.
		// An Optional step that does not ask for it gets the label "Skip"; otherwise the step's
		// own label is used, with "Skip" when that is null.
		bool showSecondary = step.ShowSecondaryButton || (stepType == DemoStepType.Optional && !step.ShowSecondaryButton);
		_secondaryButton.Text = ((stepType == DemoStepType.Optional && !step.ShowSecondaryButton) ? "Skip" : (step.SecondaryButtonLabel ?? "Skip"));
		_secondaryButton.Visible = showSecondary;
		LayoutControls();
	}

	/// <summary>
	/// Lays the controls out from the current client size. Example: with height 400, a title bottom
	/// of 60 and the details link shown but collapsed, the explanation starts at 68 and gets
	/// 400-68-56-24-12 = 240 pixels (never less than 60), and the buttons sit at 352.
	/// </summary>
	private void LayoutControls()
	{
		int width = base.ClientSize.Width;
		int height = base.ClientSize.Height;
		int margin = 20;
		int contentWidth = width - margin * 2;
		// Capping the width lets the auto-sized title wrap, so its Bottom, read on the next line,
		// already includes the wrapped height.
		_titleLabel.MaximumSize = new Size(contentWidth, 0);
		int explanationTop = _titleLabel.Bottom + 8;
		int buttonAreaHeight = 56;
		int detailsHeight = 0;
		if (_detailsToggle.Visible)
		{
			detailsHeight += 24;
			if (_detailsBox.Visible)
			{
				detailsHeight += 80;
			}
		}
		int explanationHeight = height - explanationTop - buttonAreaHeight - detailsHeight - 12;
		explanationHeight = Math.Max(explanationHeight, 60);
		_explanationBox.Location = new Point(margin, explanationTop);
		_explanationBox.Size = new Size(contentWidth, explanationHeight);
		int nextTop = _explanationBox.Bottom + 4;
		if (_detailsToggle.Visible)
		{
			_detailsToggle.Location = new Point(margin, nextTop);
			nextTop += 22;
			if (_detailsBox.Visible)
			{
				_detailsBox.Location = new Point(margin, nextTop);
				_detailsBox.Size = new Size(contentWidth, 76);
				nextTop += 80;
			}
		}
		int buttonTop = height - 48;
		// Replaces the 200-pixel width set at creation, and narrows the button only when the
		// content area is under 220 pixels.
		_primaryButton.Width = Math.Min(220, contentWidth);
		_primaryButton.Location = new Point(width - margin - _primaryButton.Width, buttonTop);
		if (_secondaryButton.Visible)
		{
			// Placed 10 pixels left of the primary button, so this must come after the primary
			// button is positioned.
			_secondaryButton.Location = new Point(_primaryButton.Left - _secondaryButton.Width - 10, buttonTop);
		}
	}

	/// <summary>
	/// Converts any mix of LF and CRLF into CRLF, which a multiline TextBox needs to break lines.
	/// Collapsing CRLF to LF first keeps "a\r\nb" from becoming "a\r\r\nb". Example: "a\nb\r\nc"
	/// gives "a\r\nb\r\nc".
	/// </summary>
	private string NormalizeLineEndings(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		return text.Replace("\r\n", "\n").Replace("\n", "\r\n");
	}

	public void ShowWarning(string message, bool isDestructive, EventHandler onContinue, EventHandler onCancel)
	{
		MessageBox.Show(message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
	}

	public void HideWarning()
	{
	}

	public void ShowExecuting(string commandName)
	{
	}

	/// <summary>
	/// Restores the primary button label from the current step, and does nothing before a step has
	/// been shown.
	/// </summary>
	public void ShowReady()
	{
		if (_step != null)
		{
			_primaryButton.Text = _step.PrimaryButtonLabel ?? "Continue";
		}
	}
}
