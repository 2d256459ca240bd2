// Stand-in for GNWizardFrameWork, the third-party WinForms wizard control the AuthLite Quick Start
// is built on: a working wizard (pages, Previous/Next/Finish/Cancel, events) with only the members
// the Quick Start uses.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GNWizardFrameWork
{
	/// <summary>
	/// How a page sits in the wizard.
	/// </summary>
	public enum PageStyle
	{
		/// <summary>Below the header that shows the page's captions.</summary>
		Standard,
		/// <summary>Over the header: the page draws everything itself.</summary>
		Custom
	}

	/// <summary>
	/// One page of a <see cref="WizardTemplate"/>; its flags say which wizard buttons are enabled
	/// while it is shown.
	/// </summary>
	public class WizardPage : Panel
	{
		private bool hasNextButton, hasPreviousButton, hasFinishButton, hasCancelButton;

		public bool HasNextButton
		{
			get { return this.hasNextButton; }
			set { this.hasNextButton = value; this.RefreshButtons(); }
		}

		public bool HasPreviousButton
		{
			get { return this.hasPreviousButton; }
			set { this.hasPreviousButton = value; this.RefreshButtons(); }
		}

		public bool HasFinishButton
		{
			get { return this.hasFinishButton; }
			set { this.hasFinishButton = value; this.RefreshButtons(); }
		}

		public bool HasCancelButton
		{
			get { return this.hasCancelButton; }
			set { this.hasCancelButton = value; this.RefreshButtons(); }
		}

		public string HeaderCaption { get; set; }

		public string SubHeaderCaption { get; set; }

		public PageStyle PageStyle { get; set; }

		private void RefreshButtons()
		{
			WizardTemplate template = this.Parent as WizardTemplate;
			if (template != null)
			{
				template.RefreshButtons(this);
			}
		}
	}

	/// <summary>
	/// The wizard: shows one page of <see cref="Pages"/> at a time, a header for
	/// <see cref="GNWizardFrameWork.PageStyle.Standard"/> pages and the button bar.
	/// </summary>
	public class WizardTemplate : UserControl
	{
		public delegate void OnMoveNextEventHandler(WizardPage nextPanel);
		public delegate void FinishClickEventHandler();
		public delegate void CancelClickEventHandler();

		/// <summary>Raised before Next shows the following page.</summary>
		public event OnMoveNextEventHandler OnMoveNext;
		public event FinishClickEventHandler FinishClick;
		public event CancelClickEventHandler CancelClick;

		private readonly List<WizardPage> pages = new List<WizardPage>();
		private readonly Panel header = new Panel();
		private readonly Label headerCaption = new Label();
		private readonly Label subHeaderCaption = new Label();
		private readonly PictureBox banner = new PictureBox();
		private readonly Panel buttonBar = new Panel();
		private readonly Button previousButton = new Button();
		private readonly Button nextButton = new Button();
		private readonly Button finishButton = new Button();
		private readonly Button cancelButton = new Button();
		private WizardPage current;

		public WizardTemplate()
		{
			this.header.Dock = DockStyle.Top;
			this.header.Height = 56;
			this.header.BackColor = Color.White;
			this.banner.Dock = DockStyle.Right;
			this.banner.SizeMode = PictureBoxSizeMode.CenterImage;
			this.headerCaption.Font = new Font(this.Font, FontStyle.Bold);
			this.headerCaption.SetBounds(12, 8, 480, 18);
			this.subHeaderCaption.SetBounds(24, 28, 470, 26);
			this.header.Controls.AddRange(new Control[] { this.banner, this.headerCaption, this.subHeaderCaption });

			this.buttonBar.Dock = DockStyle.Bottom;
			this.buttonBar.Height = 40;
			this.AddButton(this.previousButton, "< &Previous", 0, delegate { this.MoveBy(-1); });
			this.AddButton(this.nextButton, "&Next >", 1, delegate { this.MoveBy(1); });
			this.AddButton(this.finishButton, "&Finish", 2, delegate { if (this.FinishClick != null) this.FinishClick(); });
			this.AddButton(this.cancelButton, "&Cancel", 3, delegate { if (this.CancelClick != null) this.CancelClick(); });
			this.Controls.Add(this.header);
			this.Controls.Add(this.buttonBar);
		}

		/// <summary>The pages in the order Next walks them.</summary>
		public List<WizardPage> Pages
		{
			get { return this.pages; }
		}

		/// <summary>Index in <see cref="Pages"/> of the page shown first.</summary>
		public int StartItemIndex { get; set; }

		public Image BannerImage
		{
			get { return this.banner.Image; }
			set { this.banner.Image = value; }
		}

		/// <summary>
		/// Shows the page at the given index of <see cref="Pages"/>.
		/// </summary>
		public void GotoPage(int index)
		{
			this.ShowPage(this.pages[index]);
		}

		protected override void OnCreateControl()
		{
			base.OnCreateControl();
			if (this.current == null && this.pages.Count > this.StartItemIndex)
			{
				this.GotoPage(this.StartItemIndex);
			}
		}

		/// <summary>
		/// Enables the wizard buttons by the page's flags when it is the page shown.
		/// </summary>
		internal void RefreshButtons(WizardPage page)
		{
			if (page != this.current)
			{
				return;
			}
			this.previousButton.Enabled = page.HasPreviousButton;
			this.nextButton.Enabled = page.HasNextButton;
			this.finishButton.Enabled = page.HasFinishButton;
			this.cancelButton.Enabled = page.HasCancelButton;
		}

		private void AddButton(Button button, string text, int slot, System.EventHandler click)
		{
			button.Text = text;
			button.Size = new Size(75, 23);
			button.Tag = slot;
			button.Click += click;
			this.buttonBar.Controls.Add(button);
		}

		private void MoveBy(int step)
		{
			WizardPage target = this.pages[this.pages.IndexOf(this.current) + step];
			if (step > 0 && this.OnMoveNext != null)
			{
				this.OnMoveNext(target);
			}
			this.ShowPage(target);
		}

		private void ShowPage(WizardPage page)
		{
			this.current = page;
			// Pages taken out of Pages stay among the controls: every page but this one is hidden.
			foreach (Control control in this.Controls)
			{
				if (control is WizardPage)
				{
					control.Visible = control == page;
				}
			}
			this.header.Visible = page.PageStyle == PageStyle.Standard;
			this.headerCaption.Text = page.HeaderCaption;
			this.subHeaderCaption.Text = page.SubHeaderCaption;
			this.PerformLayout();
			this.RefreshButtons(page);
		}

		/// <summary>
		/// The buttons line up at the right of the button bar; the page shown fills the space
		/// between the header (when shown) and the button bar.
		/// </summary>
		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			foreach (Control button in this.buttonBar.Controls)
			{
				button.Location = new Point(this.buttonBar.Width - (4 - (int)button.Tag) * (button.Width + 6) - 6,
					(this.buttonBar.Height - button.Height) / 2);
			}
			if (this.current != null)
			{
				int top = this.header.Visible ? this.header.Height : 0;
				this.current.SetBounds(0, top, this.ClientSize.Width, this.ClientSize.Height - this.buttonBar.Height - top);
			}
		}
	}
}
