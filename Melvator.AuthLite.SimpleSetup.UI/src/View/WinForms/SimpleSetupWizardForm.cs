/*
 * Runs a setup wizard hosted in a WizardTemplate with welcome, activation, key-programming and
 * finish pages. On load it drops the activation page unless the machine can still be activated,
 * and drops the key page when the machine is joined to a domain. It then starts the CSA client,
 * whose key-state events choose which panel the key page shows. Activation and key programming run
 * on BackgroundWorkers, and their completion handlers on the UI thread set progress, buttons and
 * the finish tab. The key-state handler is detached while a key is being programmed, and
 * reattached only if programming fails.
 */
using System;
using System.DirectoryServices;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using log4net;
using Melvator.AuthLite.SimpleSetup.UI.Task;
using Melvator.AuthLite.Interop;
using System.Reflection;
using GNWizardFrameWork;

namespace Melvator.AuthLite.SimpleSetup.UI.View.WinForms
{
    public class SimpleSetupWizardForm : System.Windows.Forms.Form
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SimpleSetupWizardForm));
        
        /// <summary>
        /// Supplies the activation checks, any stored order number, the license id and the Activate
        /// calls. Activate runs on the activation worker thread, and the other members are read on
        /// the UI thread.
        /// </summary>
        private IActivationTask activationTask = new WebServiceActivationTask();
        /// <summary>
        /// Read only once, in Load, to decide whether the key-programming page stays in the wizard.
        /// </summary>
        private IDomainTask domainTask = new SimpleDomainTask();
        /// <summary>
        /// Started in Load and stopped in FormClosed. Its KeyStateChanged event drives the key page
        /// panels, and it also carries out the password/programming call.
        /// </summary>
        private CsaClientMtaThread csaClient = new CsaClientMtaThread();

        /// <summary>
        /// The three task fields are set by their initialisers, so they already exist before
        /// InitializeComponent wires the handlers that use them.
        /// </summary>
        public SimpleSetupWizardForm()
        {
            InitializeComponent();
        }
        
        #region Cleanup
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only on the explicit Dispose path are the managed components released.
            // keyStatusTimer is one of them, because it was created with this.components.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }

            // The base Form releases the child controls and the window handle.
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SimpleSetupWizardForm));
            this.wizardTemplate = new GNWizardFrameWork.WizardTemplate();
            this.finishPage = new GNWizardFrameWork.WizardPage();
            this.finishTabControl = new System.Windows.Forms.TabControl();
            this.finishKeyProgrammedTabPage = new System.Windows.Forms.TabPage();
            this.finishPageProgramMoreKeysLinkLabel = new System.Windows.Forms.LinkLabel();
            this.label3 = new System.Windows.Forms.Label();
            this.finishPageLoseKeyLinkLabel = new System.Windows.Forms.LinkLabel();
            this.label4 = new System.Windows.Forms.Label();
            this.finishPageUnintegrateHelpLinkLabel = new System.Windows.Forms.LinkLabel();
            this.label6 = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.finishNoKeyProgrammedTabPage = new System.Windows.Forms.TabPage();
            this.label12 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.finishHowDoIProgramLinkLabel = new System.Windows.Forms.LinkLabel();
            this.label14 = new System.Windows.Forms.Label();
            this.finishPageLaunchConfigurationCheckBox = new System.Windows.Forms.CheckBox();
            this.pictureBox6 = new System.Windows.Forms.PictureBox();
            this.welcomePage = new GNWizardFrameWork.WizardPage();
            this.panel2 = new System.Windows.Forms.Panel();
            this.welcomeWhatIsTwoFactorHelpLink = new System.Windows.Forms.LinkLabel();
            this.label5 = new System.Windows.Forms.Label();
            this.welcomeLabel = new System.Windows.Forms.Label();
            this.pictureBox7 = new System.Windows.Forms.PictureBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.activationPage = new GNWizardFrameWork.WizardPage();
            this.activationFailureLinkLabel = new System.Windows.Forms.LinkLabel();
            this.activationErrorDetailsButton = new System.Windows.Forms.Button();
            this.activationEvaluationCheckBox = new System.Windows.Forms.CheckBox();
            this.activationInformationPanel = new System.Windows.Forms.Panel();
            this.activationEvaluationPanel = new System.Windows.Forms.Panel();
            this.activationPhoneTextBox = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.activationEmailTextBox = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.activationNameTextBox = new System.Windows.Forms.TextBox();
            this.activationEvaluationHelpLinkLabel = new System.Windows.Forms.LinkLabel();
            this.label8 = new System.Windows.Forms.Label();
            this.activationEvaluationButton = new System.Windows.Forms.Button();
            this.activationOrderNumberPanel = new System.Windows.Forms.Panel();
            this.orderNumberTextBox = new System.Windows.Forms.TextBox();
            this.orderNumberHelpLinkLabel = new System.Windows.Forms.LinkLabel();
            this.orderNumberLabel = new System.Windows.Forms.Label();
            this.activateButton = new System.Windows.Forms.Button();
            this.activationProgressPanel = new System.Windows.Forms.Panel();
            this.activationProgressLabel = new System.Windows.Forms.Label();
            this.activationProgressBar = new System.Windows.Forms.ProgressBar();
            this.activationPictureBox = new System.Windows.Forms.PictureBox();
            this.programKeyPage = new GNWizardFrameWork.WizardPage();
            this.programAlreadyProgrammedPanel = new System.Windows.Forms.Panel();
            this.label15 = new System.Windows.Forms.Label();
            this.programSkipButton = new System.Windows.Forms.Button();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.programInProgressPanel = new System.Windows.Forms.Panel();
            this.programErrorDetailsButton = new System.Windows.Forms.Button();
            this.programTryAgainButton = new System.Windows.Forms.Button();
            this.programResultLabel = new System.Windows.Forms.Label();
            this.programProgressBar = new System.Windows.Forms.ProgressBar();
            this.pictureBox5 = new System.Windows.Forms.PictureBox();
            this.programInsertKeyPanel = new System.Windows.Forms.Panel();
            this.label7 = new System.Windows.Forms.Label();
            this.programLookingForKeyProgressBar = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.programKeyAlreadyProgrammedPanel = new System.Windows.Forms.Panel();
            this.programUnintegrateHelpLink = new System.Windows.Forms.LinkLabel();
            this.programReprogramHelpLinkLabel = new System.Windows.Forms.LinkLabel();
            this.programKeyAlreadyProgrammedLabel = new System.Windows.Forms.Label();
            this.programConfirmReprogramButton = new System.Windows.Forms.Button();
            this.programReprogramConfirmCheckBox = new System.Windows.Forms.CheckBox();
            this.pictureBox4 = new System.Windows.Forms.PictureBox();
            this.programCredentialsPanel = new System.Windows.Forms.Panel();
            this.programInvalidPasswordLabel = new System.Windows.Forms.Label();
            this.programEnterPasswordButton = new System.Windows.Forms.Button();
            this.programPasswordTextBox = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.activationBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.programBackgroundWorker = new System.ComponentModel.BackgroundWorker();
            this.keyStatusTimer = new System.Windows.Forms.Timer(this.components);
            this.versionLabel = new System.Windows.Forms.Label();
            this.wizardTemplate.SuspendLayout();
            this.finishPage.SuspendLayout();
            this.finishTabControl.SuspendLayout();
            this.finishKeyProgrammedTabPage.SuspendLayout();
            this.finishNoKeyProgrammedTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox6)).BeginInit();
            this.welcomePage.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox7)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.activationPage.SuspendLayout();
            this.activationInformationPanel.SuspendLayout();
            this.activationEvaluationPanel.SuspendLayout();
            this.activationOrderNumberPanel.SuspendLayout();
            this.activationProgressPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.activationPictureBox)).BeginInit();
            this.programKeyPage.SuspendLayout();
            this.programAlreadyProgrammedPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
            this.programInProgressPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).BeginInit();
            this.programInsertKeyPanel.SuspendLayout();
            this.programKeyAlreadyProgrammedPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).BeginInit();
            this.programCredentialsPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizardTemplate
            // 
            this.wizardTemplate.BannerImage = null;
            this.wizardTemplate.Controls.Add(this.finishPage);
            this.wizardTemplate.Controls.Add(this.welcomePage);
            this.wizardTemplate.Controls.Add(this.activationPage);
            this.wizardTemplate.Controls.Add(this.programKeyPage);
            this.wizardTemplate.Dock = System.Windows.Forms.DockStyle.Fill;
            this.wizardTemplate.Location = new System.Drawing.Point(0, 0);
            this.wizardTemplate.Name = "wizardTemplate";
            this.wizardTemplate.Pages.Add(this.welcomePage);
            this.wizardTemplate.Pages.Add(this.activationPage);
            this.wizardTemplate.Pages.Add(this.programKeyPage);
            this.wizardTemplate.Pages.Add(this.finishPage);
            this.wizardTemplate.Size = new System.Drawing.Size(568, 366);
            this.wizardTemplate.StartItemIndex = 0;
            this.wizardTemplate.TabIndex = 0;
            this.wizardTemplate.OnMoveNext += new GNWizardFrameWork.WizardTemplate.OnMoveNextEventHandler(this.wizardTemplate_OnMoveNext);
            this.wizardTemplate.FinishClick += new GNWizardFrameWork.WizardTemplate.FinishClickEventHandler(this.wizardTemplate_FinishClick);
            this.wizardTemplate.CancelClick += new GNWizardFrameWork.WizardTemplate.CancelClickEventHandler(this.wizardTemplate_CancelClick);
            // 
            // finishPage
            // 
            this.finishPage.Controls.Add(this.finishTabControl);
            this.finishPage.Controls.Add(this.finishPageLaunchConfigurationCheckBox);
            this.finishPage.Controls.Add(this.pictureBox6);
            this.finishPage.HasCancelButton = false;
            this.finishPage.HasFinishButton = true;
            this.finishPage.HasNextButton = false;
            this.finishPage.HasPreviousButton = false;
            this.finishPage.HeaderCaption = "Wizard Item";
            this.finishPage.Location = new System.Drawing.Point(0, 0);
            this.finishPage.Name = "finishPage";
            this.finishPage.PageStyle = GNWizardFrameWork.PageStyle.Custom;
            this.finishPage.Size = new System.Drawing.Size(568, 326);
            this.finishPage.SubHeaderCaption = "Panel Item";
            this.finishPage.TabIndex = 7;
            this.finishPage.Text = "New Tab Item 4";
            // 
            // finishTabControl
            // 
            this.finishTabControl.Appearance = System.Windows.Forms.TabAppearance.Buttons;
            this.finishTabControl.Controls.Add(this.finishKeyProgrammedTabPage);
            this.finishTabControl.Controls.Add(this.tabPage2);
            this.finishTabControl.Controls.Add(this.finishNoKeyProgrammedTabPage);
            this.finishTabControl.ItemSize = new System.Drawing.Size(0, 1);
            this.finishTabControl.Location = new System.Drawing.Point(159, 3);
            this.finishTabControl.Name = "finishTabControl";
            this.finishTabControl.SelectedIndex = 0;
            this.finishTabControl.Size = new System.Drawing.Size(409, 297);
            this.finishTabControl.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.finishTabControl.TabIndex = 12;
            // 
            // finishKeyProgrammedTabPage
            // 
            this.finishKeyProgrammedTabPage.Controls.Add(this.finishPageProgramMoreKeysLinkLabel);
            this.finishKeyProgrammedTabPage.Controls.Add(this.label3);
            this.finishKeyProgrammedTabPage.Controls.Add(this.finishPageLoseKeyLinkLabel);
            this.finishKeyProgrammedTabPage.Controls.Add(this.label4);
            this.finishKeyProgrammedTabPage.Controls.Add(this.finishPageUnintegrateHelpLinkLabel);
            this.finishKeyProgrammedTabPage.Controls.Add(this.label6);
            this.finishKeyProgrammedTabPage.Location = new System.Drawing.Point(4, 5);
            this.finishKeyProgrammedTabPage.Name = "finishKeyProgrammedTabPage";
            this.finishKeyProgrammedTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.finishKeyProgrammedTabPage.Size = new System.Drawing.Size(401, 288);
            this.finishKeyProgrammedTabPage.TabIndex = 0;
            this.finishKeyProgrammedTabPage.Text = "tabPage1";
            this.finishKeyProgrammedTabPage.UseVisualStyleBackColor = true;
            // 
            // finishPageProgramMoreKeysLinkLabel
            // 
            this.finishPageProgramMoreKeysLinkLabel.AutoSize = true;
            this.finishPageProgramMoreKeysLinkLabel.Location = new System.Drawing.Point(188, 229);
            this.finishPageProgramMoreKeysLinkLabel.Name = "finishPageProgramMoreKeysLinkLabel";
            this.finishPageProgramMoreKeysLinkLabel.Size = new System.Drawing.Size(213, 13);
            this.finishPageProgramMoreKeysLinkLabel.TabIndex = 10;
            this.finishPageProgramMoreKeysLinkLabel.TabStop = true;
            this.finishPageProgramMoreKeysLinkLabel.Text = "How do I program additional AuthLite Keys?";
            this.finishPageProgramMoreKeysLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.finishPageProgramMoreKeysLinkLabel_LinkClicked);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Verdana", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(59, 3);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(283, 38);
            this.label3.TabIndex = 2;
            this.label3.Text = "Congratulations!";
            // 
            // finishPageLoseKeyLinkLabel
            // 
            this.finishPageLoseKeyLinkLabel.AutoSize = true;
            this.finishPageLoseKeyLinkLabel.Location = new System.Drawing.Point(188, 202);
            this.finishPageLoseKeyLinkLabel.Name = "finishPageLoseKeyLinkLabel";
            this.finishPageLoseKeyLinkLabel.Size = new System.Drawing.Size(155, 13);
            this.finishPageLoseKeyLinkLabel.TabIndex = 9;
            this.finishPageLoseKeyLinkLabel.TabStop = true;
            this.finishPageLoseKeyLinkLabel.Text = "What happens if I lose my key?";
            this.finishPageLoseKeyLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.finishPageLoseKeyLinkLabel_LinkClicked);
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(0, 41);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(401, 39);
            this.label4.TabIndex = 3;
            this.label4.Text = "Your key has been programmed, and your account is set up to use AuthLite for strong two-factor authentication.";
            // 
            // finishPageUnintegrateHelpLinkLabel
            // 
            this.finishPageUnintegrateHelpLinkLabel.AutoSize = true;
            this.finishPageUnintegrateHelpLinkLabel.Location = new System.Drawing.Point(188, 175);
            this.finishPageUnintegrateHelpLinkLabel.Name = "finishPageUnintegrateHelpLinkLabel";
            this.finishPageUnintegrateHelpLinkLabel.Size = new System.Drawing.Size(149, 13);
            this.finishPageUnintegrateHelpLinkLabel.TabIndex = 7;
            this.finishPageUnintegrateHelpLinkLabel.TabStop = true;
            this.finishPageUnintegrateHelpLinkLabel.Text = "How do I stop using AuthLite?";
            this.finishPageUnintegrateHelpLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.finishPageUnintegrateHelpLinkLabel_LinkClicked);
            // 
            // label6
            // 
            this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.ForeColor = System.Drawing.Color.Red;
            this.label6.Location = new System.Drawing.Point(0, 80);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(401, 84);
            this.label6.TabIndex = 8;
            this.label6.Text = "Remember: You need both your key and your password to log in.  If you lose your key you will be unable to log in as this user.";
            this.label6.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // tabPage2
            // 
            this.tabPage2.Location = new System.Drawing.Point(4, 5);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(401, 288);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "tabPage2";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // finishNoKeyProgrammedTabPage
            // 
            this.finishNoKeyProgrammedTabPage.Controls.Add(this.label12);
            this.finishNoKeyProgrammedTabPage.Controls.Add(this.label13);
            this.finishNoKeyProgrammedTabPage.Controls.Add(this.finishHowDoIProgramLinkLabel);
            this.finishNoKeyProgrammedTabPage.Controls.Add(this.label14);
            this.finishNoKeyProgrammedTabPage.Location = new System.Drawing.Point(4, 5);
            this.finishNoKeyProgrammedTabPage.Name = "finishNoKeyProgrammedTabPage";
            this.finishNoKeyProgrammedTabPage.Padding = new System.Windows.Forms.Padding(3);
            this.finishNoKeyProgrammedTabPage.Size = new System.Drawing.Size(401, 288);
            this.finishNoKeyProgrammedTabPage.TabIndex = 2;
            this.finishNoKeyProgrammedTabPage.Text = "tabPage1";
            this.finishNoKeyProgrammedTabPage.UseVisualStyleBackColor = true;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Font = new System.Drawing.Font("Verdana", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label12.Location = new System.Drawing.Point(59, 3);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(283, 38);
            this.label12.TabIndex = 11;
            this.label12.Text = "Congratulations!";
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(0, 63);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(401, 39);
            this.label13.TabIndex = 12;
            this.label13.Text = "AuthLite has been successfully activated, but your account has not been set up to use an AuthLite Key for two-factor authentication.";
            // 
            // finishHowDoIProgramLinkLabel
            // 
            this.finishHowDoIProgramLinkLabel.AutoSize = true;
            this.finishHowDoIProgramLinkLabel.Location = new System.Drawing.Point(269, 186);
            this.finishHowDoIProgramLinkLabel.Name = "finishHowDoIProgramLinkLabel";
            this.finishHowDoIProgramLinkLabel.Size = new System.Drawing.Size(126, 13);
            this.finishHowDoIProgramLinkLabel.TabIndex = 13;
            this.finishHowDoIProgramLinkLabel.TabStop = true;
            this.finishHowDoIProgramLinkLabel.Text = "How do I program a key?";
            // 
            // label14
            // 
            this.label14.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label14.ForeColor = System.Drawing.SystemColors.WindowText;
            this.label14.Location = new System.Drawing.Point(0, 102);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(401, 84);
            this.label14.TabIndex = 14;
            this.label14.Text = "In order to log in using your AuthLite Key, you will need to program your key at a later time.";
            this.label14.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // finishPageLaunchConfigurationCheckBox
            // 
            this.finishPageLaunchConfigurationCheckBox.AutoSize = true;
            this.finishPageLaunchConfigurationCheckBox.Location = new System.Drawing.Point(159, 306);
            this.finishPageLaunchConfigurationCheckBox.Name = "finishPageLaunchConfigurationCheckBox";
            this.finishPageLaunchConfigurationCheckBox.Size = new System.Drawing.Size(282, 17);
            this.finishPageLaunchConfigurationCheckBox.TabIndex = 11;
            this.finishPageLaunchConfigurationCheckBox.Text = "&Show AuthLite Configuration after this wizards finishes.";
            this.finishPageLaunchConfigurationCheckBox.UseVisualStyleBackColor = true;
            // 
            // pictureBox6
            // 
            this.pictureBox6.Dock = System.Windows.Forms.DockStyle.Left;
            this.pictureBox6.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox6.Image")));
            this.pictureBox6.Location = new System.Drawing.Point(0, 0);
            this.pictureBox6.Name = "pictureBox6";
            this.pictureBox6.Size = new System.Drawing.Size(153, 326);
            this.pictureBox6.TabIndex = 1;
            this.pictureBox6.TabStop = false;
            // 
            // welcomePage
            // 
            this.welcomePage.Controls.Add(this.panel2);
            this.welcomePage.Controls.Add(this.pictureBox7);
            this.welcomePage.Controls.Add(this.pictureBox1);
            this.welcomePage.HasCancelButton = true;
            this.welcomePage.HasFinishButton = false;
            this.welcomePage.HasNextButton = true;
            this.welcomePage.HasPreviousButton = false;
            this.welcomePage.HeaderCaption = "Wizard Item";
            this.welcomePage.Location = new System.Drawing.Point(0, 0);
            this.welcomePage.Name = "welcomePage";
            this.welcomePage.PageStyle = GNWizardFrameWork.PageStyle.Custom;
            this.welcomePage.Size = new System.Drawing.Size(568, 326);
            this.welcomePage.SubHeaderCaption = "Panel Item";
            this.welcomePage.TabIndex = 4;
            this.welcomePage.Text = "New Tab Item 1";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.versionLabel);
            this.panel2.Controls.Add(this.welcomeWhatIsTwoFactorHelpLink);
            this.panel2.Controls.Add(this.label5);
            this.panel2.Controls.Add(this.welcomeLabel);
            this.panel2.Location = new System.Drawing.Point(154, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(411, 230);
            this.panel2.TabIndex = 4;
            // 
            // welcomeWhatIsTwoFactorHelpLink
            // 
            this.welcomeWhatIsTwoFactorHelpLink.AutoSize = true;
            this.welcomeWhatIsTwoFactorHelpLink.Location = new System.Drawing.Point(233, 112);
            this.welcomeWhatIsTwoFactorHelpLink.Name = "welcomeWhatIsTwoFactorHelpLink";
            this.welcomeWhatIsTwoFactorHelpLink.Size = new System.Drawing.Size(169, 13);
            this.welcomeWhatIsTwoFactorHelpLink.TabIndex = 4;
            this.welcomeWhatIsTwoFactorHelpLink.TabStop = true;
            this.welcomeWhatIsTwoFactorHelpLink.Text = "What is two-factor authentication?";
            this.welcomeWhatIsTwoFactorHelpLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.welcomeWhatIsTwoFactorHelpLink_LinkClicked);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = new System.Drawing.Font("Verdana", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label5.Location = new System.Drawing.Point(23, 9);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(364, 38);
            this.label5.TabIndex = 3;
            this.label5.Text = "Welcome to AuthLite!";
            // 
            // welcomeLabel
            // 
            this.welcomeLabel.Location = new System.Drawing.Point(3, 47);
            this.welcomeLabel.Name = "welcomeLabel";
            this.welcomeLabel.Size = new System.Drawing.Size(405, 67);
            this.welcomeLabel.TabIndex = 1;
            this.welcomeLabel.Text = resources.GetString("welcomeLabel.Text");
            // 
            // pictureBox7
            // 
            this.pictureBox7.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox7.Image")));
            this.pictureBox7.Location = new System.Drawing.Point(166, 236);
            this.pictureBox7.Name = "pictureBox7";
            this.pictureBox7.Size = new System.Drawing.Size(399, 87);
            this.pictureBox7.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox7.TabIndex = 2;
            this.pictureBox7.TabStop = false;
            // 
            // pictureBox1
            // 
            this.pictureBox1.Dock = System.Windows.Forms.DockStyle.Left;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(151, 326);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // activationPage
            // 
            this.activationPage.Controls.Add(this.activationFailureLinkLabel);
            this.activationPage.Controls.Add(this.activationErrorDetailsButton);
            this.activationPage.Controls.Add(this.activationEvaluationCheckBox);
            this.activationPage.Controls.Add(this.activationInformationPanel);
            this.activationPage.Controls.Add(this.activationProgressPanel);
            this.activationPage.Controls.Add(this.activationPictureBox);
            this.activationPage.HasCancelButton = true;
            this.activationPage.HasFinishButton = false;
            this.activationPage.HasNextButton = false;
            this.activationPage.HasPreviousButton = true;
            this.activationPage.HeaderCaption = "Activate AuthLite";
            this.activationPage.Location = new System.Drawing.Point(0, 56);
            this.activationPage.Name = "activationPage";
            this.activationPage.PageStyle = GNWizardFrameWork.PageStyle.Standard;
            this.activationPage.Size = new System.Drawing.Size(568, 270);
            this.activationPage.SubHeaderCaption = "Activation is performed automatically and securely over the Internet";
            this.activationPage.TabIndex = 5;
            this.activationPage.Text = "New Tab Item 2";
            // 
            // activationFailureLinkLabel
            // 
            this.activationFailureLinkLabel.LinkArea = new System.Windows.Forms.LinkArea(152, 31);
            this.activationFailureLinkLabel.Location = new System.Drawing.Point(160, 206);
            this.activationFailureLinkLabel.Name = "activationFailureLinkLabel";
            this.activationFailureLinkLabel.Size = new System.Drawing.Size(315, 41);
            this.activationFailureLinkLabel.TabIndex = 10;
            this.activationFailureLinkLabel.TabStop = true;
            this.activationFailureLinkLabel.Text = "We were unable to activate AuthLite. Please make sure the entered information is correct and try again.  If you continue to experience problems, please click here to activate manually.";
            this.activationFailureLinkLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.activationFailureLinkLabel.UseCompatibleTextRendering = true;
            this.activationFailureLinkLabel.Visible = false;
            this.activationFailureLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.activationFailureLinkLabel_LinkClicked);
            // 
            // activationErrorDetailsButton
            // 
            this.activationErrorDetailsButton.Location = new System.Drawing.Point(481, 206);
            this.activationErrorDetailsButton.Name = "activationErrorDetailsButton";
            this.activationErrorDetailsButton.Size = new System.Drawing.Size(75, 23);
            this.activationErrorDetailsButton.TabIndex = 9;
            this.activationErrorDetailsButton.Text = "&Details";
            this.activationErrorDetailsButton.UseVisualStyleBackColor = true;
            this.activationErrorDetailsButton.Visible = false;
            this.activationErrorDetailsButton.Click += new System.EventHandler(this.activationErrorDetailsButton_Click);
            // 
            // activationEvaluationCheckBox
            // 
            this.activationEvaluationCheckBox.AutoSize = true;
            this.activationEvaluationCheckBox.Location = new System.Drawing.Point(160, 250);
            this.activationEvaluationCheckBox.Name = "activationEvaluationCheckBox";
            this.activationEvaluationCheckBox.Size = new System.Drawing.Size(116, 17);
            this.activationEvaluationCheckBox.TabIndex = 1;
            this.activationEvaluationCheckBox.Text = "E&valuation License";
            this.activationEvaluationCheckBox.UseVisualStyleBackColor = true;
            this.activationEvaluationCheckBox.CheckedChanged += new System.EventHandler(this.activationEvaluationCheckBox_CheckedChanged);
            // 
            // activationInformationPanel
            // 
            this.activationInformationPanel.Controls.Add(this.activationEvaluationPanel);
            this.activationInformationPanel.Controls.Add(this.activationOrderNumberPanel);
            this.activationInformationPanel.Location = new System.Drawing.Point(160, 3);
            this.activationInformationPanel.Name = "activationInformationPanel";
            this.activationInformationPanel.Size = new System.Drawing.Size(404, 141);
            this.activationInformationPanel.TabIndex = 6;
            // 
            // activationEvaluationPanel
            // 
            this.activationEvaluationPanel.Controls.Add(this.activationPhoneTextBox);
            this.activationEvaluationPanel.Controls.Add(this.label10);
            this.activationEvaluationPanel.Controls.Add(this.activationEmailTextBox);
            this.activationEvaluationPanel.Controls.Add(this.label9);
            this.activationEvaluationPanel.Controls.Add(this.activationNameTextBox);
            this.activationEvaluationPanel.Controls.Add(this.activationEvaluationHelpLinkLabel);
            this.activationEvaluationPanel.Controls.Add(this.label8);
            this.activationEvaluationPanel.Controls.Add(this.activationEvaluationButton);
            this.activationEvaluationPanel.Location = new System.Drawing.Point(0, 29);
            this.activationEvaluationPanel.Name = "activationEvaluationPanel";
            this.activationEvaluationPanel.Size = new System.Drawing.Size(404, 112);
            this.activationEvaluationPanel.TabIndex = 8;
            this.activationEvaluationPanel.Visible = false;
            // 
            // activationPhoneTextBox
            // 
            this.activationPhoneTextBox.Location = new System.Drawing.Point(117, 55);
            this.activationPhoneTextBox.Name = "activationPhoneTextBox";
            this.activationPhoneTextBox.Size = new System.Drawing.Size(217, 20);
            this.activationPhoneTextBox.TabIndex = 6;
            this.activationPhoneTextBox.TextChanged += new System.EventHandler(this.activationPhoneTextBox_TextChanged);
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(70, 58);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(41, 13);
            this.label10.TabIndex = 5;
            this.label10.Text = "&Phone:";
            // 
            // activationEmailTextBox
            // 
            this.activationEmailTextBox.Location = new System.Drawing.Point(117, 29);
            this.activationEmailTextBox.Name = "activationEmailTextBox";
            this.activationEmailTextBox.Size = new System.Drawing.Size(217, 20);
            this.activationEmailTextBox.TabIndex = 4;
            this.activationEmailTextBox.TextChanged += new System.EventHandler(this.activationEmailTextBox_TextChanged);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(70, 32);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(35, 13);
            this.label9.TabIndex = 3;
            this.label9.Text = "&Email:";
            // 
            // activationNameTextBox
            // 
            this.activationNameTextBox.Location = new System.Drawing.Point(117, 3);
            this.activationNameTextBox.Name = "activationNameTextBox";
            this.activationNameTextBox.Size = new System.Drawing.Size(217, 20);
            this.activationNameTextBox.TabIndex = 2;
            this.activationNameTextBox.TextChanged += new System.EventHandler(this.activationNameTextBox_TextChanged);
            // 
            // activationEvaluationHelpLinkLabel
            // 
            this.activationEvaluationHelpLinkLabel.AutoSize = true;
            this.activationEvaluationHelpLinkLabel.Location = new System.Drawing.Point(21, 91);
            this.activationEvaluationHelpLinkLabel.Name = "activationEvaluationHelpLinkLabel";
            this.activationEvaluationHelpLinkLabel.Size = new System.Drawing.Size(185, 13);
            this.activationEvaluationHelpLinkLabel.TabIndex = 8;
            this.activationEvaluationHelpLinkLabel.TabStop = true;
            this.activationEvaluationHelpLinkLabel.Text = "Learn more about AuthLite Evaluation";
            this.activationEvaluationHelpLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.activationEvaluationHelpLinkLabel_LinkClicked);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(70, 6);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(38, 13);
            this.label8.TabIndex = 1;
            this.label8.Text = "&Name:";
            // 
            // activationEvaluationButton
            // 
            this.activationEvaluationButton.Enabled = false;
            this.activationEvaluationButton.Location = new System.Drawing.Point(259, 86);
            this.activationEvaluationButton.Name = "activationEvaluationButton";
            this.activationEvaluationButton.Size = new System.Drawing.Size(75, 23);
            this.activationEvaluationButton.TabIndex = 7;
            this.activationEvaluationButton.Text = "&Activate";
            this.activationEvaluationButton.UseVisualStyleBackColor = true;
            this.activationEvaluationButton.Click += new System.EventHandler(this.activationEvaluationButton_Click);
            // 
            // activationOrderNumberPanel
            // 
            this.activationOrderNumberPanel.Controls.Add(this.orderNumberTextBox);
            this.activationOrderNumberPanel.Controls.Add(this.orderNumberHelpLinkLabel);
            this.activationOrderNumberPanel.Controls.Add(this.orderNumberLabel);
            this.activationOrderNumberPanel.Controls.Add(this.activateButton);
            this.activationOrderNumberPanel.Location = new System.Drawing.Point(0, 29);
            this.activationOrderNumberPanel.Name = "activationOrderNumberPanel";
            this.activationOrderNumberPanel.Size = new System.Drawing.Size(404, 112);
            this.activationOrderNumberPanel.TabIndex = 7;
            // 
            // orderNumberTextBox
            // 
            this.orderNumberTextBox.Location = new System.Drawing.Point(152, 60);
            this.orderNumberTextBox.Name = "orderNumberTextBox";
            this.orderNumberTextBox.Size = new System.Drawing.Size(182, 20);
            this.orderNumberTextBox.TabIndex = 2;
            this.orderNumberTextBox.TextChanged += new System.EventHandler(this.orderNumberTextBox_TextChanged);
            this.orderNumberTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.orderNumberTextBox_KeyDown);
            // 
            // orderNumberHelpLinkLabel
            // 
            this.orderNumberHelpLinkLabel.AutoSize = true;
            this.orderNumberHelpLinkLabel.Location = new System.Drawing.Point(70, 91);
            this.orderNumberHelpLinkLabel.Name = "orderNumberHelpLinkLabel";
            this.orderNumberHelpLinkLabel.Size = new System.Drawing.Size(136, 13);
            this.orderNumberHelpLinkLabel.TabIndex = 4;
            this.orderNumberHelpLinkLabel.TabStop = true;
            this.orderNumberHelpLinkLabel.Text = "Where is my order number?";
            this.orderNumberHelpLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.orderNumberHelpLinkLabel_LinkClicked);
            // 
            // orderNumberLabel
            // 
            this.orderNumberLabel.AutoSize = true;
            this.orderNumberLabel.Location = new System.Drawing.Point(70, 63);
            this.orderNumberLabel.Name = "orderNumberLabel";
            this.orderNumberLabel.Size = new System.Drawing.Size(76, 13);
            this.orderNumberLabel.TabIndex = 1;
            this.orderNumberLabel.Text = "&Order Number:";
            // 
            // activateButton
            // 
            this.activateButton.Enabled = false;
            this.activateButton.Location = new System.Drawing.Point(259, 86);
            this.activateButton.Name = "activateButton";
            this.activateButton.Size = new System.Drawing.Size(75, 23);
            this.activateButton.TabIndex = 3;
            this.activateButton.Text = "&Activate";
            this.activateButton.UseVisualStyleBackColor = true;
            this.activateButton.Click += new System.EventHandler(this.activateButton_Click);
            // 
            // activationProgressPanel
            // 
            this.activationProgressPanel.Controls.Add(this.activationProgressLabel);
            this.activationProgressPanel.Controls.Add(this.activationProgressBar);
            this.activationProgressPanel.Location = new System.Drawing.Point(160, 150);
            this.activationProgressPanel.Name = "activationProgressPanel";
            this.activationProgressPanel.Size = new System.Drawing.Size(404, 50);
            this.activationProgressPanel.TabIndex = 5;
            this.activationProgressPanel.Visible = false;
            // 
            // activationProgressLabel
            // 
            this.activationProgressLabel.AutoEllipsis = true;
            this.activationProgressLabel.Location = new System.Drawing.Point(3, 0);
            this.activationProgressLabel.Name = "activationProgressLabel";
            this.activationProgressLabel.Size = new System.Drawing.Size(398, 13);
            this.activationProgressLabel.TabIndex = 1;
            this.activationProgressLabel.Text = "Activation in progress.  Please wait...";
            this.activationProgressLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // activationProgressBar
            // 
            this.activationProgressBar.Location = new System.Drawing.Point(3, 16);
            this.activationProgressBar.Name = "activationProgressBar";
            this.activationProgressBar.Size = new System.Drawing.Size(393, 23);
            this.activationProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.activationProgressBar.TabIndex = 0;
            this.activationProgressBar.Value = 100;
            // 
            // activationPictureBox
            // 
            this.activationPictureBox.Dock = System.Windows.Forms.DockStyle.Left;
            this.activationPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("activationPictureBox.Image")));
            this.activationPictureBox.Location = new System.Drawing.Point(0, 0);
            this.activationPictureBox.Name = "activationPictureBox";
            this.activationPictureBox.Size = new System.Drawing.Size(154, 270);
            this.activationPictureBox.TabIndex = 0;
            this.activationPictureBox.TabStop = false;
            // 
            // programKeyPage
            // 
            this.programKeyPage.Controls.Add(this.programAlreadyProgrammedPanel);
            this.programKeyPage.Controls.Add(this.programSkipButton);
            this.programKeyPage.Controls.Add(this.pictureBox2);
            this.programKeyPage.Controls.Add(this.pictureBox3);
            this.programKeyPage.Controls.Add(this.programInProgressPanel);
            this.programKeyPage.Controls.Add(this.programInsertKeyPanel);
            this.programKeyPage.Controls.Add(this.programKeyAlreadyProgrammedPanel);
            this.programKeyPage.Controls.Add(this.programCredentialsPanel);
            this.programKeyPage.HasCancelButton = true;
            this.programKeyPage.HasFinishButton = false;
            this.programKeyPage.HasNextButton = false;
            this.programKeyPage.HasPreviousButton = false;
            this.programKeyPage.HeaderCaption = "Program Your AuthLite Key";
            this.programKeyPage.Location = new System.Drawing.Point(0, 56);
            this.programKeyPage.Name = "programKeyPage";
            this.programKeyPage.PageStyle = GNWizardFrameWork.PageStyle.Standard;
            this.programKeyPage.Size = new System.Drawing.Size(568, 270);
            this.programKeyPage.SubHeaderCaption = "Your AuthLite key must be programmed before you can use it to log in.";
            this.programKeyPage.TabIndex = 6;
            this.programKeyPage.Text = "New Tab Item 3";
            // 
            // programAlreadyProgrammedPanel
            // 
            this.programAlreadyProgrammedPanel.Controls.Add(this.label15);
            this.programAlreadyProgrammedPanel.Location = new System.Drawing.Point(154, 72);
            this.programAlreadyProgrammedPanel.Name = "programAlreadyProgrammedPanel";
            this.programAlreadyProgrammedPanel.Size = new System.Drawing.Size(414, 166);
            this.programAlreadyProgrammedPanel.TabIndex = 7;
            this.programAlreadyProgrammedPanel.Visible = false;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(26, 63);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(363, 13);
            this.label15.TabIndex = 0;
            this.label15.Text = "Your account has already been integrated with a programmed AuthLite Key.";
            // 
            // programSkipButton
            // 
            this.programSkipButton.Location = new System.Drawing.Point(160, 244);
            this.programSkipButton.Name = "programSkipButton";
            this.programSkipButton.Size = new System.Drawing.Size(75, 23);
            this.programSkipButton.TabIndex = 5;
            this.programSkipButton.Text = "&Skip";
            this.programSkipButton.UseVisualStyleBackColor = true;
            this.programSkipButton.Click += new System.EventHandler(this.programSkipButton_Click);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Dock = System.Windows.Forms.DockStyle.Left;
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new System.Drawing.Point(0, 0);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(154, 270);
            this.pictureBox2.TabIndex = 1;
            this.pictureBox2.TabStop = false;
            // 
            // pictureBox3
            // 
            this.pictureBox3.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox3.Image")));
            this.pictureBox3.Location = new System.Drawing.Point(501, 3);
            this.pictureBox3.Name = "pictureBox3";
            this.pictureBox3.Size = new System.Drawing.Size(64, 64);
            this.pictureBox3.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox3.TabIndex = 0;
            this.pictureBox3.TabStop = false;
            // 
            // programInProgressPanel
            // 
            this.programInProgressPanel.Controls.Add(this.programErrorDetailsButton);
            this.programInProgressPanel.Controls.Add(this.programTryAgainButton);
            this.programInProgressPanel.Controls.Add(this.programResultLabel);
            this.programInProgressPanel.Controls.Add(this.programProgressBar);
            this.programInProgressPanel.Controls.Add(this.pictureBox5);
            this.programInProgressPanel.Location = new System.Drawing.Point(154, 72);
            this.programInProgressPanel.Name = "programInProgressPanel";
            this.programInProgressPanel.Size = new System.Drawing.Size(414, 166);
            this.programInProgressPanel.TabIndex = 4;
            this.programInProgressPanel.Visible = false;
            // 
            // programErrorDetailsButton
            // 
            this.programErrorDetailsButton.Location = new System.Drawing.Point(324, 87);
            this.programErrorDetailsButton.Name = "programErrorDetailsButton";
            this.programErrorDetailsButton.Size = new System.Drawing.Size(75, 23);
            this.programErrorDetailsButton.TabIndex = 7;
            this.programErrorDetailsButton.Text = "&Details";
            this.programErrorDetailsButton.UseVisualStyleBackColor = true;
            this.programErrorDetailsButton.Visible = false;
            this.programErrorDetailsButton.Click += new System.EventHandler(this.programErrorDetailsButton_Click);
            // 
            // programTryAgainButton
            // 
            this.programTryAgainButton.Location = new System.Drawing.Point(243, 87);
            this.programTryAgainButton.Name = "programTryAgainButton";
            this.programTryAgainButton.Size = new System.Drawing.Size(75, 23);
            this.programTryAgainButton.TabIndex = 6;
            this.programTryAgainButton.Text = "&Try Again";
            this.programTryAgainButton.UseVisualStyleBackColor = true;
            this.programTryAgainButton.Visible = false;
            this.programTryAgainButton.Click += new System.EventHandler(this.programTryAgainButton_Click);
            // 
            // programResultLabel
            // 
            this.programResultLabel.Location = new System.Drawing.Point(41, 20);
            this.programResultLabel.Name = "programResultLabel";
            this.programResultLabel.Size = new System.Drawing.Size(333, 35);
            this.programResultLabel.TabIndex = 5;
            this.programResultLabel.Text = "Your AuthLite key is being programmed.  Do not remove your AuthLite Key until this process is complete.\r\n";
            this.programResultLabel.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // programProgressBar
            // 
            this.programProgressBar.Location = new System.Drawing.Point(15, 58);
            this.programProgressBar.Name = "programProgressBar";
            this.programProgressBar.Size = new System.Drawing.Size(384, 23);
            this.programProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.programProgressBar.TabIndex = 2;
            // 
            // pictureBox5
            // 
            this.pictureBox5.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox5.Image")));
            this.pictureBox5.Location = new System.Drawing.Point(455, 41);
            this.pictureBox5.Name = "pictureBox5";
            this.pictureBox5.Size = new System.Drawing.Size(85, 82);
            this.pictureBox5.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox5.TabIndex = 0;
            this.pictureBox5.TabStop = false;
            // 
            // programInsertKeyPanel
            // 
            this.programInsertKeyPanel.Controls.Add(this.label7);
            this.programInsertKeyPanel.Controls.Add(this.programLookingForKeyProgressBar);
            this.programInsertKeyPanel.Controls.Add(this.label1);
            this.programInsertKeyPanel.Location = new System.Drawing.Point(154, 69);
            this.programInsertKeyPanel.Name = "programInsertKeyPanel";
            this.programInsertKeyPanel.Size = new System.Drawing.Size(414, 133);
            this.programInsertKeyPanel.TabIndex = 2;
            this.programInsertKeyPanel.Visible = false;
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(63, 87);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(289, 39);
            this.label7.TabIndex = 4;
            this.label7.Text = "Please insert your AuthLite Key. If it is already inserted, please remove it, wait 5 seconds, and then re-insert it.";
            this.label7.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // programLookingForKeyProgressBar
            // 
            this.programLookingForKeyProgressBar.Location = new System.Drawing.Point(15, 55);
            this.programLookingForKeyProgressBar.Name = "programLookingForKeyProgressBar";
            this.programLookingForKeyProgressBar.Size = new System.Drawing.Size(384, 23);
            this.programLookingForKeyProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.programLookingForKeyProgressBar.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(125, 35);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(164, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Searching for your AuthLite key...";
            // 
            // programKeyAlreadyProgrammedPanel
            // 
            this.programKeyAlreadyProgrammedPanel.Controls.Add(this.programUnintegrateHelpLink);
            this.programKeyAlreadyProgrammedPanel.Controls.Add(this.programReprogramHelpLinkLabel);
            this.programKeyAlreadyProgrammedPanel.Controls.Add(this.programKeyAlreadyProgrammedLabel);
            this.programKeyAlreadyProgrammedPanel.Controls.Add(this.programConfirmReprogramButton);
            this.programKeyAlreadyProgrammedPanel.Controls.Add(this.programReprogramConfirmCheckBox);
            this.programKeyAlreadyProgrammedPanel.Controls.Add(this.pictureBox4);
            this.programKeyAlreadyProgrammedPanel.Location = new System.Drawing.Point(154, 69);
            this.programKeyAlreadyProgrammedPanel.Name = "programKeyAlreadyProgrammedPanel";
            this.programKeyAlreadyProgrammedPanel.Size = new System.Drawing.Size(414, 133);
            this.programKeyAlreadyProgrammedPanel.TabIndex = 3;
            this.programKeyAlreadyProgrammedPanel.Visible = false;
            // 
            // programUnintegrateHelpLink
            // 
            this.programUnintegrateHelpLink.AutoSize = true;
            this.programUnintegrateHelpLink.Location = new System.Drawing.Point(105, 60);
            this.programUnintegrateHelpLink.Name = "programUnintegrateHelpLink";
            this.programUnintegrateHelpLink.Size = new System.Drawing.Size(172, 13);
            this.programUnintegrateHelpLink.TabIndex = 6;
            this.programUnintegrateHelpLink.TabStop = true;
            this.programUnintegrateHelpLink.Text = "How do I un-integrate an account?";
            this.programUnintegrateHelpLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.programUnintegrateHelpLink_LinkClicked);
            // 
            // programReprogramHelpLinkLabel
            // 
            this.programReprogramHelpLinkLabel.AutoSize = true;
            this.programReprogramHelpLinkLabel.Location = new System.Drawing.Point(283, 60);
            this.programReprogramHelpLinkLabel.Name = "programReprogramHelpLinkLabel";
            this.programReprogramHelpLinkLabel.Size = new System.Drawing.Size(113, 13);
            this.programReprogramHelpLinkLabel.TabIndex = 4;
            this.programReprogramHelpLinkLabel.TabStop = true;
            this.programReprogramHelpLinkLabel.Text = "What does this mean?";
            this.programReprogramHelpLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.programReprogramHelpLinkLabel_LinkClicked);
            // 
            // programKeyAlreadyProgrammedLabel
            // 
            this.programKeyAlreadyProgrammedLabel.Location = new System.Drawing.Point(11, 0);
            this.programKeyAlreadyProgrammedLabel.Name = "programKeyAlreadyProgrammedLabel";
            this.programKeyAlreadyProgrammedLabel.Size = new System.Drawing.Size(393, 60);
            this.programKeyAlreadyProgrammedLabel.TabIndex = 5;
            this.programKeyAlreadyProgrammedLabel.Text = "This AuthLite Key has already been programmed for another account.\r\nIf you erase and re-program this key before you un-integrate it with that account, you will be unable to log in to that account.";
            // 
            // programConfirmReprogramButton
            // 
            this.programConfirmReprogramButton.Location = new System.Drawing.Point(82, 84);
            this.programConfirmReprogramButton.Name = "programConfirmReprogramButton";
            this.programConfirmReprogramButton.Size = new System.Drawing.Size(75, 23);
            this.programConfirmReprogramButton.TabIndex = 3;
            this.programConfirmReprogramButton.Text = "&Reprogram";
            this.programConfirmReprogramButton.UseVisualStyleBackColor = true;
            this.programConfirmReprogramButton.Click += new System.EventHandler(this.programConfirmReprogramButton_Click);
            // 
            // programReprogramConfirmCheckBox
            // 
            this.programReprogramConfirmCheckBox.AutoSize = true;
            this.programReprogramConfirmCheckBox.Location = new System.Drawing.Point(163, 88);
            this.programReprogramConfirmCheckBox.Name = "programReprogramConfirmCheckBox";
            this.programReprogramConfirmCheckBox.Size = new System.Drawing.Size(169, 17);
            this.programReprogramConfirmCheckBox.TabIndex = 2;
            this.programReprogramConfirmCheckBox.Text = "Erase and re-program this key.";
            this.programReprogramConfirmCheckBox.UseVisualStyleBackColor = true;
            this.programReprogramConfirmCheckBox.CheckedChanged += new System.EventHandler(this.programReprogramConfirmCheckBox_CheckedChanged);
            // 
            // pictureBox4
            // 
            this.pictureBox4.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox4.Image")));
            this.pictureBox4.Location = new System.Drawing.Point(455, 41);
            this.pictureBox4.Name = "pictureBox4";
            this.pictureBox4.Size = new System.Drawing.Size(85, 82);
            this.pictureBox4.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox4.TabIndex = 0;
            this.pictureBox4.TabStop = false;
            // 
            // programCredentialsPanel
            // 
            this.programCredentialsPanel.Controls.Add(this.programInvalidPasswordLabel);
            this.programCredentialsPanel.Controls.Add(this.programEnterPasswordButton);
            this.programCredentialsPanel.Controls.Add(this.programPasswordTextBox);
            this.programCredentialsPanel.Controls.Add(this.label11);
            this.programCredentialsPanel.Location = new System.Drawing.Point(154, 72);
            this.programCredentialsPanel.Name = "programCredentialsPanel";
            this.programCredentialsPanel.Size = new System.Drawing.Size(414, 169);
            this.programCredentialsPanel.TabIndex = 6;
            this.programCredentialsPanel.Visible = false;
            // 
            // programInvalidPasswordLabel
            // 
            this.programInvalidPasswordLabel.AutoSize = true;
            this.programInvalidPasswordLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.programInvalidPasswordLabel.ForeColor = System.Drawing.Color.Red;
            this.programInvalidPasswordLabel.Location = new System.Drawing.Point(130, 91);
            this.programInvalidPasswordLabel.Name = "programInvalidPasswordLabel";
            this.programInvalidPasswordLabel.Size = new System.Drawing.Size(119, 13);
            this.programInvalidPasswordLabel.TabIndex = 3;
            this.programInvalidPasswordLabel.Text = "Incorrect password.";
            this.programInvalidPasswordLabel.Visible = false;
            // 
            // programEnterPasswordButton
            // 
            this.programEnterPasswordButton.Location = new System.Drawing.Point(268, 86);
            this.programEnterPasswordButton.Name = "programEnterPasswordButton";
            this.programEnterPasswordButton.Size = new System.Drawing.Size(75, 23);
            this.programEnterPasswordButton.TabIndex = 2;
            this.programEnterPasswordButton.Text = "&Program Key";
            this.programEnterPasswordButton.UseVisualStyleBackColor = true;
            this.programEnterPasswordButton.Click += new System.EventHandler(this.programEnterPasswordButton_Click);
            // 
            // programPasswordTextBox
            // 
            this.programPasswordTextBox.Location = new System.Drawing.Point(133, 60);
            this.programPasswordTextBox.Name = "programPasswordTextBox";
            this.programPasswordTextBox.Size = new System.Drawing.Size(210, 20);
            this.programPasswordTextBox.TabIndex = 1;
            this.programPasswordTextBox.UseSystemPasswordChar = true;
            this.programPasswordTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.programPasswordTextBox_KeyDown);
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(71, 63);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(56, 13);
            this.label11.TabIndex = 0;
            this.label11.Text = "&Password:";
            // 
            // activationBackgroundWorker
            // 
            this.activationBackgroundWorker.WorkerSupportsCancellation = true;
            this.activationBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.activationBackgroundWorker_DoWork);
            this.activationBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.activationBackgroundWorker_RunWorkerCompleted);
            // 
            // programBackgroundWorker
            // 
            this.programBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.programBackgroundWorker_DoWork);
            this.programBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.programBackgroundWorker_RunWorkerCompleted);
            // 
            // keyStatusTimer
            // 
            this.keyStatusTimer.Enabled = true;
            this.keyStatusTimer.Interval = 500;
            this.keyStatusTimer.Tick += new System.EventHandler(this.keyStatusTimer_Tick);
            // 
            // versionLabel
            // 
            this.versionLabel.BackColor = System.Drawing.SystemColors.Control;
            this.versionLabel.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.versionLabel.ForeColor = System.Drawing.Color.DarkGray;
            this.versionLabel.Location = new System.Drawing.Point(269, 213);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new System.Drawing.Size(139, 17);
            this.versionLabel.TabIndex = 5;
            this.versionLabel.Text = "version";
            this.versionLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // SimpleSetupWizardForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(568, 366);
            this.Controls.Add(this.wizardTemplate);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SimpleSetupWizardForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "AuthLite Quick Start";
            this.Load += new System.EventHandler(this.SimpleSetupWizardForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.SimpleSetupWizardForm_FormClosed);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SimpleSetupWizardForm_FormClosing);
            this.wizardTemplate.ResumeLayout(false);
            this.finishPage.ResumeLayout(false);
            this.finishPage.PerformLayout();
            this.finishTabControl.ResumeLayout(false);
            this.finishKeyProgrammedTabPage.ResumeLayout(false);
            this.finishKeyProgrammedTabPage.PerformLayout();
            this.finishNoKeyProgrammedTabPage.ResumeLayout(false);
            this.finishNoKeyProgrammedTabPage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox6)).EndInit();
            this.welcomePage.ResumeLayout(false);
            this.welcomePage.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox7)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.activationPage.ResumeLayout(false);
            this.activationPage.PerformLayout();
            this.activationInformationPanel.ResumeLayout(false);
            this.activationEvaluationPanel.ResumeLayout(false);
            this.activationEvaluationPanel.PerformLayout();
            this.activationOrderNumberPanel.ResumeLayout(false);
            this.activationOrderNumberPanel.PerformLayout();
            this.activationProgressPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.activationPictureBox)).EndInit();
            this.programKeyPage.ResumeLayout(false);
            this.programKeyPage.PerformLayout();
            this.programAlreadyProgrammedPanel.ResumeLayout(false);
            this.programAlreadyProgrammedPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
            this.programInProgressPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox5)).EndInit();
            this.programInsertKeyPanel.ResumeLayout(false);
            this.programInsertKeyPanel.PerformLayout();
            this.programKeyAlreadyProgrammedPanel.ResumeLayout(false);
            this.programKeyAlreadyProgrammedPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox4)).EndInit();
            this.programCredentialsPanel.ResumeLayout(false);
            this.programCredentialsPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Holds the pages in the order welcome, activation, program key, finish. Load removes
        /// pages by index, and programSkipButton_Click jumps by index, so both depend on this
        /// order.
        /// </summary>
        private GNWizardFrameWork.WizardTemplate wizardTemplate;
        private GNWizardFrameWork.WizardPage welcomePage;
        private System.Windows.Forms.Label welcomeLabel;
        private GNWizardFrameWork.WizardPage activationPage;
        private System.Windows.Forms.PictureBox activationPictureBox;
        /// <summary>
        /// Runs activationBackgroundWorker_DoWork with a LicenseActivationRequest or an
        /// EvaluationActivationRequest as its argument.
        /// </summary>
        private System.ComponentModel.BackgroundWorker activationBackgroundWorker;
        private System.Windows.Forms.LinkLabel orderNumberHelpLinkLabel;
        private System.Windows.Forms.TextBox orderNumberTextBox;
        private System.Windows.Forms.Label orderNumberLabel;
        private System.Windows.Forms.Button activateButton;
        private System.Windows.Forms.Panel activationProgressPanel;
        private System.Windows.Forms.ProgressBar activationProgressBar;
        private System.Windows.Forms.Label activationProgressLabel;
        private System.Windows.Forms.Panel activationInformationPanel;
        private GNWizardFrameWork.WizardPage programKeyPage;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.Panel programInsertKeyPanel;
        private System.Windows.Forms.PictureBox pictureBox3;
        private System.Windows.Forms.Panel programKeyAlreadyProgrammedPanel;
        private System.Windows.Forms.PictureBox pictureBox4;
        private System.Windows.Forms.CheckBox programReprogramConfirmCheckBox;
        private System.Windows.Forms.Button programConfirmReprogramButton;
        private System.Windows.Forms.Panel programInProgressPanel;
        private System.Windows.Forms.ProgressBar programProgressBar;
        private System.Windows.Forms.PictureBox pictureBox5;
        /// <summary>
        /// Receives the password string as its argument. It hands back true, false or an Exception
        /// through Result.
        /// </summary>
        private System.ComponentModel.BackgroundWorker programBackgroundWorker;
        private System.Windows.Forms.LinkLabel programReprogramHelpLinkLabel;
        private GNWizardFrameWork.WizardPage finishPage;
        private System.Windows.Forms.PictureBox pictureBox6;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.PictureBox pictureBox7;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.LinkLabel welcomeWhatIsTwoFactorHelpLink;
        private System.Windows.Forms.Label programKeyAlreadyProgrammedLabel;
        private System.Windows.Forms.Label programResultLabel;
        private System.Windows.Forms.LinkLabel programUnintegrateHelpLink;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.LinkLabel finishPageUnintegrateHelpLinkLabel;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.LinkLabel finishPageProgramMoreKeysLinkLabel;
        private System.Windows.Forms.LinkLabel finishPageLoseKeyLinkLabel;
        private System.Windows.Forms.CheckBox finishPageLaunchConfigurationCheckBox;
        /// <summary>
        /// Ticks every 500 ms from the moment the form is created. ProgramKey and FormClosed switch
        /// it off.
        /// </summary>
        private System.Windows.Forms.Timer keyStatusTimer;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.ProgressBar programLookingForKeyProgressBar;
        private System.Windows.Forms.CheckBox activationEvaluationCheckBox;
        private System.Windows.Forms.Panel activationOrderNumberPanel;
        private System.Windows.Forms.Panel activationEvaluationPanel;
        private System.Windows.Forms.TextBox activationNameTextBox;
        private System.Windows.Forms.LinkLabel activationEvaluationHelpLinkLabel;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Button activationEvaluationButton;
        private System.Windows.Forms.TextBox activationPhoneTextBox;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox activationEmailTextBox;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Button activationErrorDetailsButton;
        private System.Windows.Forms.LinkLabel activationFailureLinkLabel;
        private System.Windows.Forms.Button programSkipButton;
        private System.Windows.Forms.Panel programCredentialsPanel;
        private System.Windows.Forms.TextBox programPasswordTextBox;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Button programEnterPasswordButton;
        private System.Windows.Forms.Button programErrorDetailsButton;
        private System.Windows.Forms.Button programTryAgainButton;
        private System.Windows.Forms.Label programInvalidPasswordLabel;
        /// <summary>
        /// The Buttons appearance and a one-pixel ItemSize keep the tab strip out of sight. Code
        /// picks the visible tab through SelectedTab.
        /// </summary>
        private System.Windows.Forms.TabControl finishTabControl;
        private System.Windows.Forms.TabPage finishKeyProgrammedTabPage;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabPage finishNoKeyProgrammedTabPage;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.LinkLabel finishHowDoIProgramLinkLabel;
        private System.Windows.Forms.Label label14;
        /// <summary>
        /// Shown only by UserAlreadyIntegrated, when the account is already integrated.
        /// programKeyAlreadyProgrammedPanel is a different panel, used for an inserted key that
        /// belongs to another account or is too old to tell.
        /// </summary>
        private System.Windows.Forms.Panel programAlreadyProgrammedPanel;
        private System.Windows.Forms.Label label15;
        /// <summary>
        /// Filled in Load from the revision keyword.
        /// </summary>
        private System.Windows.Forms.Label versionLabel;
        #endregion

        /// <summary>
        /// Sets up the wizard before it is shown. It trims the page list, primes the key page and
        /// starts the CSA client. The order matters, because the integration check must come after
        /// the event subscription.
        /// </summary>
        private void SimpleSetupWizardForm_Load(object sender, System.EventArgs e)
        {
            // Strips the "$", "Rev" and ":" parts and trims, so "$Rev: 2859 $" becomes "2859" and
            // the label reads "r2859".
            string rev = "$Rev: 2859 $".Replace("$", "").Replace("Rev", "").Replace(":", "").Trim();
            versionLabel.Text = "r" + rev;

            // Picks the first key-page panel from the key state read now, before any change event
            // can arrive.
            SetProgramPagePanel();

            log.DebugFormat("IsActivatableMachine={0}; IsLicenseActivated={1}; IsJoinedToDomain={2}",
                              activationTask.IsActivatableMachine, activationTask.IsLicenseActivated,
                              domainTask.IsJoinedToDomain);

            // remove activation page if not an activatable machine or license is already activated
            if (!activationTask.IsActivatableMachine ||
                 (activationTask.IsActivatableMachine && activationTask.IsLicenseActivated))
            {
                // Reached when the machine can't be activated or is already activated. The page
                // stays only when both IsActivatableMachine is true and IsLicenseActivated is
                // false.
                log.Debug("Removing activation page.");
                // Removal goes by the page's index in Pages. The control itself stays in
                // wizardTemplate.Controls.
                int index = wizardTemplate.Pages.IndexOf(activationPage);
                wizardTemplate.Pages.RemoveAt(index);
            }
            else
            {
                // fill out activation order number textbox if config has order number
                if (activationTask.ExistingOrderNumber != null)
                {
                    // Setting Text raises orderNumberTextBox_TextChanged, which enables the
                    // Activate button for a non-empty stored number.
                    orderNumberTextBox.Text = activationTask.ExistingOrderNumber;
                }
            }
            
            // remove key programming page if machines is joined to a domain
            if (domainTask.IsJoinedToDomain)
            {
                // On a domain-joined machine no key is programmed here. The finish page is
                // therefore switched to the no-key tab now, since the program page's handlers can
                // no longer do it.
                log.Debug("Removing programming page.");
                int index = wizardTemplate.Pages.IndexOf(programKeyPage);
                wizardTemplate.Pages.RemoveAt(index);
                finishTabControl.SelectedTab = finishNoKeyProgrammedTabPage;
            }
            
            
            // Must run before IsUserIntegrated and before any key-state events can be expected.
            csaClient.Start();

            // Subscribes before the check, so a key change that happens during the check is not
            // missed.
            csaClient.KeyStateChanged += OnKeyStateChanged;
            if (csaClient.IsUserIntegrated())
            {
                // An integrated user keeps the already-programmed panel. Unsubscribing stops key
                // insertions from switching it back to other panels.
                csaClient.KeyStateChanged -= OnKeyStateChanged;
                UserAlreadyIntegrated();
            }

            /* this looks strange, but fixes an odd rendering issue.  We
             * must make sure that the resize events are genuinely
             * different. */
            Height += 1;
            Height -= 1;
        }

        /// <summary>
        /// Asks for confirmation only when the user closes the form before Finish. For other close
        /// reasons, or once finished is set, the form closes without a prompt. Setting Cancel keeps
        /// the wizard open when the answer is No.
        /// </summary>
        private void SimpleSetupWizardForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!finished && e.CloseReason == CloseReason.UserClosing && 
                !ConfirmCancel())
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs once the form is gone. It stops the timer and unsubscribes before stopping the
        /// client, so no state change reaches a form that has already closed.
        /// </summary>
        private void SimpleSetupWizardForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            keyStatusTimer.Enabled = false;
            csaClient.KeyStateChanged -= OnKeyStateChanged;

            csaClient.Stop();
        }

        #region WizardTemplate
        /// <summary>
        /// Subscribed in the designer but takes no action. Page changes follow the template's own
        /// order and the per-page button flags.
        /// </summary>
        private void wizardTemplate_OnMoveNext(WizardPage nextPanel)
        {
            
        }

        #endregion

        #region Activation Page
        /// <summary>
        /// Runs on the worker thread and must not touch controls. The argument's runtime type picks
        /// the Activate overload: a LicenseActivationRequest comes from the order-number button,
        /// and anything else is cast as an EvaluationActivationRequest. The ActivationResult goes
        /// back through e.Result.
        /// </summary>
        private void activationBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            LicenseActivationRequest licenseRequest = e.Argument as LicenseActivationRequest;

            if (licenseRequest != null)
            {
                e.Result = activationTask.Activate(licenseRequest);
            }
            else
            {
                EvaluationActivationRequest evalRequest = e.Argument as EvaluationActivationRequest;
                e.Result = activationTask.Activate(evalRequest);
            }
        }

        /// <summary>
        /// Runs on the UI thread after DoWork. Cancel is restored in both outcomes.
        /// </summary>
        private void activationBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ActivationResult result = (ActivationResult)e.Result;

            activationPage.HasCancelButton = true;
            // On success the inputs stay disabled and Previous is hidden, so activation can't be
            // started again. Next becomes the only way forward.
            if (result.Status == ActivationStatus.Success)
            {
                activationProgressLabel.Text = "AuthLite has been successfully activated.";
                activationProgressBar.Style = ProgressBarStyle.Blocks;
                activationProgressBar.Value = 100;

                activationPage.HasPreviousButton = false;
                activationPage.HasNextButton = true;

                // Returns focus to the template so the new Next button can be used from the
                // keyboard.
                wizardTemplate.Focus();
            }
            else
            {
                activationProgressLabel.Text = string.Format("Activation failed: {0}",
                    result.Message);
                activationProgressBar.Style = ProgressBarStyle.Blocks;
                activationProgressBar.Value = 0;

                // On failure the controls disabled by the Activate click are turned back on, so
                // the user can correct the input and retry.
                activationPage.HasPreviousButton = true;
                activationInformationPanel.Enabled = true;
                activationEvaluationCheckBox.Enabled = true;
                
                // Holds the exception so activationErrorDetailsButton_Click can show its text on
                // demand.
                activationErrorDetailsButton.Tag = result.Exception;
                activationErrorDetailsButton.Visible = true;
                activationFailureLinkLabel.Visible = true;
            }
        }

        #region Activation Information Panel
        private void orderNumberTextBox_TextChanged(object sender, System.EventArgs e)
        {
            // For example, an empty box gives a length of 0, which disables the button. One
            // character enables it.
            activateButton.Enabled = (orderNumberTextBox.Text.Length > 0);
        }

        /// <summary>
        /// Locks navigation and inputs while the worker runs. This also keeps RunWorkerAsync from
        /// being called again while the worker is busy, which would throw.
        /// </summary>
        private void activateButton_Click(object sender, System.EventArgs e)
        {
            activationPage.HasPreviousButton = false;
            activationPage.HasCancelButton = false;
            activationProgressBar.Style = ProgressBarStyle.Marquee;
            activationProgressBar.Value = 100;
            activationProgressLabel.Text = "Activation in progress.  Please wait...";

            activationProgressPanel.Visible = true;
            activationInformationPanel.Enabled = false;
            activationEvaluationCheckBox.Enabled = false;
            activationErrorDetailsButton.Visible = false;
            activationFailureLinkLabel.Visible = false;

            // The order number is read here on the UI thread and passed as the worker argument.
            activationBackgroundWorker.RunWorkerAsync(new LicenseActivationRequest(orderNumberTextBox.Text));
        }

        /// <summary>
        /// Follows the same locking sequence as activateButton_Click, but sends the three
        /// evaluation fields instead of an order number.
        /// </summary>
        private void activationEvaluationButton_Click(object sender, System.EventArgs e)
        {
            activationPage.HasPreviousButton = false;
            activationPage.HasCancelButton = false;
            activationProgressBar.Style = ProgressBarStyle.Marquee;
            activationProgressBar.Value = 100;
            activationProgressLabel.Text = "Activation in progress.  Please wait...";

            activationProgressPanel.Visible = true;
            activationInformationPanel.Enabled = false;
            activationEvaluationCheckBox.Enabled = false;
            activationErrorDetailsButton.Visible = false;
            activationFailureLinkLabel.Visible = false;

            activationBackgroundWorker.RunWorkerAsync(new EvaluationActivationRequest(
                activationNameTextBox.Text, activationEmailTextBox.Text, activationPhoneTextBox.Text ));
        }

        /// <summary>
        /// The evaluation panel and the order-number panel sit at the same spot inside
        /// activationInformationPanel, so exactly one of them is shown. Focus moves to the first
        /// box of the one that becomes visible.
        /// </summary>
        private void activationEvaluationCheckBox_CheckedChanged(object sender, System.EventArgs e)
        {
            if (activationEvaluationCheckBox.Checked)
            {
                activationEvaluationPanel.Visible = true;
                activationOrderNumberPanel.Visible = false;
                            
                activationNameTextBox.Focus();
            }
            else
            {
                activationEvaluationPanel.Visible = false;
                activationOrderNumberPanel.Visible = true;
                            
                orderNumberTextBox.Focus();
            }
        }
        #endregion

        /// <summary>
        /// Treats Enter in the order-number box as a click on Activate. SuppressKeyPress keeps the
        /// key from reaching the text box.
        /// </summary>
        private void orderNumberTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                activateButton_Click(sender, e);
                e.Handled = true;
            }
        }

        #endregion

        #region Program Key Page
        /// <summary>
        /// The CSA client may raise this event off the UI thread. Invoke runs the same method
        /// synchronously on the UI thread, where InvokeRequired is false and the panel is updated.
        /// </summary>
        private void OnKeyStateChanged(object sender, EventArgs args)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(delegate() { OnKeyStateChanged(sender, args); }));
            }
            else
            {
                SetProgramPagePanel();
            }
        }

        private void keyStatusTimer_Tick(object sender, EventArgs e)
        {
        }
        
        #region Key Program Panels
        /// <summary>
        /// Maps the key state to a panel. NONE waits for a key. DIFFERENT_AUTHLITE_USER and OLD_KEY
        /// ask for confirmation before reprogramming. Any other state goes straight to the password
        /// prompt.
        /// </summary>
        private void SetProgramPagePanel()
        {
            // GetKeyState's value is cast to KeyState, so its numbering must match the enum's.
            KeyState keyState = (KeyState)csaClient.GetKeyState();
            bool hasKey = (keyState != KeyState.NONE);
            
            log.DebugFormat("Setting program page panel: Inserted={0}; Programmed={1}", 
                             hasKey, keyState);
            

            if (hasKey)
            {
                if (keyState == KeyState.DIFFERENT_AUTHLITE_USER ||
                    keyState == KeyState.OLD_KEY)
                {
                    ConfirmKeyReprogram(keyState);
                }
                else
                {
                    GatherCredentials();
                }
            }
            else
            {
                WaitForKeyInsert();
            }
        }

        /// <summary>
        /// Called only from Load, after the key-state handler has been removed, so nothing later
        /// replaces this panel.
        /// </summary>
        private void UserAlreadyIntegrated()
        {
            log.Debug("Switching program page panel: UserAlreadyIntegrated");
            programInsertKeyPanel.Visible = false;
            programKeyAlreadyProgrammedPanel.Visible = false;
            programCredentialsPanel.Visible = false;
            programInProgressPanel.Visible = false;
            programAlreadyProgrammedPanel.Visible = true;

            programSkipButton.Visible = false;
            // Only the already-programmed panel shows and Skip is removed. The user can only move
            // on with Next.
            programKeyPage.HasNextButton = true;
        }

        /// <summary>
        /// Shown while no key is present. Skip stays usable so the user can finish without a key.
        /// </summary>
        private void WaitForKeyInsert()
        {
            log.Debug("Switching program page panel: WaitForKeyInsert");
            programInsertKeyPanel.Visible = true;
            programKeyAlreadyProgrammedPanel.Visible = false;
            programCredentialsPanel.Visible = false;
            programInProgressPanel.Visible = false;

            programSkipButton.Enabled = true;
        }

        /// <summary>
        /// Resets the checkbox and disables the button each time it is shown, so a confirmation
        /// given for one key doesn't carry over to the next key inserted.
        /// </summary>
        private void ConfirmKeyReprogram(KeyState keyState)
        {
            log.Debug("Switching program page panel: ConfirmKeyReprogram");
            programConfirmReprogramButton.Enabled = false;
            programReprogramConfirmCheckBox.Checked = false;

            programInsertKeyPanel.Visible = false;

            // Only the two states that reach this method change the label. For
            // DIFFERENT_AUTHLITE_USER the text matches the designer default.
            if (keyState == KeyState.DIFFERENT_AUTHLITE_USER)
            {
                programKeyAlreadyProgrammedLabel.Text = "This AuthLite Key has already been programmed for another account.\r\n" +
                               "If you erase and re-program this key before you un-integrate it with that " +
                               "account, you will be unable to log in to that account.";
            }
            
            if (keyState == KeyState.OLD_KEY)
            {
                programKeyAlreadyProgrammedLabel.Text = "This AuthLite Key may already be programmed for another account\r\n" +
                              "(the key version is too old to tell)\r\n" +
                              "If you erase and re-program this key before you un-integrate it with that " +
                              "account, you will be unable to log in to that account.";
            }
            
            programKeyAlreadyProgrammedPanel.Visible = true;
            programCredentialsPanel.Visible = false;
            programInProgressPanel.Visible = false;

            programSkipButton.Enabled = true;
        }

        #region Key Already Programmed Panel
        private void programReprogramConfirmCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Reprogramming stays blocked until the erase checkbox is ticked.
            programConfirmReprogramButton.Enabled = programReprogramConfirmCheckBox.Checked;
        }

        private void programConfirmReprogramButton_Click(object sender, EventArgs e)
        {
            // Once confirmed, the flow is the same as for a blank key: ask for the password.
            GatherCredentials();
        }
        
        #endregion

        /// <summary>
        /// Also called after a wrong password. Re-enabling the panel undoes the disable done in
        /// ProgramKey.
        /// </summary>
        private void GatherCredentials()
        {
            programInsertKeyPanel.Visible = false;
            programKeyAlreadyProgrammedPanel.Visible = false;
            programCredentialsPanel.Enabled = true;
            programCredentialsPanel.Visible = true;
            programInProgressPanel.Visible = false;

            programSkipButton.Enabled = true;
            programKeyPage.HasCancelButton = true;
        }

        private void programEnterPasswordButton_Click(object sender, System.EventArgs e)
        {
            ProgramKey();
        }

        /// <summary>
        /// Enter in the password box acts like the Program Key button, and the keystroke is kept
        /// out of the box.
        /// </summary>
        private void programPasswordTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                programEnterPasswordButton_Click(sender, e);
                e.Handled = true;
            }
        }
        #endregion

        #region Key Program Background Worker
        /// <summary>
        /// Switches to the progress panel and removes Cancel and Skip while the key is written. It
        /// stops the timer and detaches the key-state handler, so inserting or removing a key
        /// mid-operation can't change panels. The completion handler reattaches the handler only on
        /// failure.
        /// </summary>
        private void ProgramKey()
        {
            programInsertKeyPanel.Visible = false;
            programKeyAlreadyProgrammedPanel.Visible = false;
            programCredentialsPanel.Visible = false;
            programCredentialsPanel.Enabled = false;
            programInProgressPanel.Visible = true;
            programTryAgainButton.Visible = false;
            programErrorDetailsButton.Visible = false;
            programKeyPage.HasCancelButton = false;

            keyStatusTimer.Enabled = false;
            programSkipButton.Visible = false;

            programProgressBar.Style = ProgressBarStyle.Marquee;
            programResultLabel.Text = "Your AuthLite key is being programmed.  Do not remove your AuthLite Key until this process is complete.";

            csaClient.KeyStateChanged -= OnKeyStateChanged;
            // The password is read here on the UI thread and handed to the worker as its argument.
            programBackgroundWorker.RunWorkerAsync(programPasswordTextBox.Text);
        }

        /// <summary>
        /// The password managment asyncronous operation tells CSA to program the key
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="System.ComponentModel.DoWorkEventArgs"/> instance containing the event data.</param>
        private void programBackgroundWorker_DoWork(object sender, DoWorkEventArgs args)
        {
            try
            {
                UInt32 provisionStatus, validationStatus,
                    passwordStatus, programStatus,
                    errorStatus, status;

                string errorMessage, extendedErrorMessage;

                // The password comes from ProgramKey, which reads the text box on the UI thread.
                string password = (string)args.Argument;
                // Asks the CSA client to program the key for the current Windows domain and user.
                // The password is passed in two parameters, and all results come back through the
                // out values.
                csaClient.PasswordManagement(PasswordManagementOperation.PROGRAM_UNINTEGRATED,
                                             "", Environment.UserDomainName,
                                             Environment.UserName, password,
                                             password,
                                             out provisionStatus, out validationStatus,
                                             out passwordStatus, out programStatus, out errorStatus,
                                             out errorMessage, out extendedErrorMessage, out status);

                // Sums up every status value in one line. It becomes the exception message when
                // the overall status check fails.
                string
                    excString =
                        string.Format(
                            "ProvisionStatus={0}; ValidationStatus={1}; PasswordStatus={2}; ProgramStatus={3}; ErrorStatus={4}; ErrorMessage={5}; Status={6}",
                            provisionStatus, validationStatus, passwordStatus, programStatus, errorStatus, errorMessage,
                            status);

                // Result protocol: false means retry the password, an Exception means show the
                // error, and true means success. For example, passwordStatus 0, status 0,
                // provisionStatus 1 and errorStatus 0 give true. If passwordStatus is 0 but
                // provisionStatus is 0, the result is an Exception carrying excString.
                switch (passwordStatus)
                {
                    case 86:
                        // invalid OS password
                    case 1323:
                    case 1326:
                        // invalid account name or password
                        args.Result = false;
                        break;

                    default:
                        // Any other non-zero password status is wrapped in a Win32Exception with
                        // that code, so the details dialog can show the system message.
                        if (passwordStatus != 0)
                        {
                            args.Result = new System.ComponentModel.Win32Exception((int)passwordStatus,
                                                                                   string.Format(
                                                                                       "PasswordStatus: {0}",
                                                                                       passwordStatus));
                        }
                        else if (status != 0 || provisionStatus != 1 || errorStatus != 0)
                        {
                            args.Result = new System.Exception(excString);
                        }
                        else
                        {
                            args.Result = true;
                        }
                        break;
                }

            }
            catch (Exception ex)
            {
                // A thrown exception is stored as the result rather than left to
                // RunWorkerCompleted's Error. The completion handler only inspects Result.
                args.Result = ex;
            }
        }

        #region Key Program Background Worker Completion State
        /// <summary>
        /// Runs on the UI thread and branches on the three result kinds that DoWork produces.
        /// </summary>
        private void programBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            programProgressBar.Style = ProgressBarStyle.Blocks;

            if (args.Result is Exception)
            {
                Exception ex = (Exception)args.Result;

                programResultLabel.Text = "Key Could Not Be Programmed";
                programErrorDetailsButton.Tag = ex;
                programErrorDetailsButton.Visible = true;
                programTryAgainButton.Visible = true;
                programProgressBar.Value = programProgressBar.Minimum;
                programKeyPage.HasCancelButton = true;
                programSkipButton.Visible = true;
                
                // Programming failed, so key changes may again switch panels. Try Again reuses the
                // password still in the text box.
                csaClient.KeyStateChanged += OnKeyStateChanged;
            }
            else if (args.Result.Equals(false))
            {
                // Retries go back to the credentials panel, and the warning label stays visible
                // beside the password box.
                programInvalidPasswordLabel.Visible = true;
                programSkipButton.Visible = true;

                csaClient.KeyStateChanged += OnKeyStateChanged;
                GatherCredentials();
            }
            else
            {
                // On success the key-programmed finish tab is chosen and going back from the
                // finish page is blocked. The key-state handler stays detached, so removing the
                // key doesn't leave this page.
                finishTabControl.SelectedTab = finishKeyProgrammedTabPage;
                finishPage.HasPreviousButton = false;

                programResultLabel.Text = "Key Programmed";
                programErrorDetailsButton.Visible = false;

                programProgressBar.Value = programProgressBar.Maximum;
                programKeyPage.HasNextButton = true;
            }
        }

        /// <summary>
        /// Tag is set to the exception before this button becomes visible, and the dialog shows its
        /// ToString text.
        /// </summary>
        private void programErrorDetailsButton_Click(object sender, System.EventArgs e)
        {
            using (var frm = new ErrorDetailsForm())
            {
                frm.ErrorDetails = programErrorDetailsButton.Tag.ToString();
                frm.ShowDialog();
            }
        }
        

        private void programTryAgainButton_Click(object sender, System.EventArgs e)
        {
            ProgramKey();

        }
        #endregion
        #endregion
        #endregion
        
        #region Help
        /// <summary>
        /// Opens the compiled help file named here at the given numeric topic id. The file name is
        /// relative, so it is looked up from the process's working directory.
        /// </summary>
        private void ShowHelp(int helpId)
        {
            Help.ShowHelp(this, "AuthLiteQuickStart.chm",
                          HelpNavigator.TopicId, helpId.ToString());
        }


        private void orderNumberHelpLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowHelp(2010);  
        }

        private void activationEvaluationHelpLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowHelp(2020);
        }


        private void programReprogramHelpLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowHelp(3040);
        }

        

        private void welcomeWhatIsTwoFactorHelpLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowHelp(1000);
        }
        
        private void programUnintegrateHelpLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowHelp(3020);
        }



        private void finishPageUnintegrateHelpLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowHelp(2030);
        }

        private void finishPageLoseKeyLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowHelp(3050);
        }

        private void finishPageProgramMoreKeysLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ShowHelp(3030);
        }
        #endregion

        #region Cancel & Finish Buttons
        /// <summary>
        /// Set only by Finish. Once true, FormClosing closes without asking.
        /// </summary>
        bool finished;

        /// <summary>
        /// True only when the user answers Yes.
        /// </summary>
        private bool ConfirmCancel()
        {
            return MessageBox.Show("Are you sure you want to exit the AuthLite Setup Wizard?",
                                    "Confirm Cancel", 
                                    MessageBoxButtons.YesNo, 
                                    MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Only closes the form. Any confirmation comes from SimpleSetupWizardForm_FormClosing.
        /// </summary>
        private void wizardTemplate_CancelClick()
        {
            Close();
        }

        /// <summary>
        /// If the checkbox is ticked, starts the configuration program from its folder under
        /// Program Files. finished is then set before Close, so the cancel prompt is skipped.
        /// </summary>
        private void wizardTemplate_FinishClick()
        {
            if (finishPageLaunchConfigurationCheckBox.Checked == true)
            {
                string filename = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                                         System.IO.Path.Combine("Melvator Software",
                                                                                System.IO.Path.Combine("AuthLite",
                                                                                                       "AuthLiteConfiguration.exe")));

                System.Diagnostics.ProcessStartInfo p = new System.Diagnostics.ProcessStartInfo(filename);
                System.Diagnostics.Process.Start(p);
            }

            finished = true;
            Close();
        }
        #endregion
        
        /// <summary>
        /// Tag holds the ActivationResult's exception, set when activation failed.
        /// </summary>
        private void activationErrorDetailsButton_Click(object sender, System.EventArgs e)
        {
            using (var frm = new ErrorDetailsForm())
            {
                frm.ErrorDetails = activationErrorDetailsButton.Tag.ToString();
                frm.ShowDialog();
            }
        }

        private void activationNameTextBox_TextChanged(object sender, EventArgs e)
        {
            UpdateEvalActivateButtonState();
        }

        private void activationEmailTextBox_TextChanged(object sender, EventArgs e)
        {
            UpdateEvalActivateButtonState();
        }

        private void activationPhoneTextBox_TextChanged(object sender, EventArgs e)
        {
            UpdateEvalActivateButtonState();
        }

        /// <summary>
        /// All three fields must be non-empty. For example, with name and email filled but phone
        /// empty, the button stays disabled.
        /// </summary>
        private void UpdateEvalActivateButtonState()
        {
            activationEvaluationButton.Enabled =
                activationNameTextBox.Text.Length > 0 &&
                activationEmailTextBox.Text.Length > 0 &&
                activationPhoneTextBox.Text.Length > 0;
        }

        /// <summary>
        /// Opens a manual-activation web page in the default browser, with the current license id
        /// appended as a query value.
        /// </summary>
        private void activationFailureLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://licensing.example/license?licenseID=" + activationTask.LicenseId);
        }

        /// <summary>
        /// Skipping shows the no-key finish tab and allows Previous from it. It then jumps to the
        /// page after the program page, which is the finish page given the order of Pages.
        /// </summary>
        private void programSkipButton_Click(object sender, EventArgs e)
        {
            finishTabControl.SelectedTab = finishNoKeyProgrammedTabPage;
            finishPage.HasPreviousButton = true;

            wizardTemplate.GotoPage(wizardTemplate.Pages.IndexOf(programKeyPage) +1);
        }
    }
}
