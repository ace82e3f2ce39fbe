/*
 * Runs a modal Windows Forms dialog that attaches an underlay file to the active AutoCAD drawing:
 * the user picks a file, one of its sheets or models, a path type and the insertion, scale and
 * rotation values. OnLoad fills the name combo from the underlay definitions already in the
 * drawing's named objects dictionary, and creates a provisional definition for the incoming file.
 * Selecting a name loads that file's items into the list box, and selecting an item recomputes the
 * scale from the unit difference. Every database access goes through the active document's top
 * transaction, so the caller must keep one open while the dialog runs. On OK, btn_ok_Click
 * renames, reuses or clones a definition keyed by file key plus sheet name, and the caller then
 * reads Settings and Result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using System.IO;
using System.Text;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using Autodesk.Windows;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Internal.Forms;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.Underlay
{
	/// <summary>
	/// Summary description for AttachUnderlayDialog.
	/// </summary>
	internal class AttachUnderlayDialog : System.Windows.Forms.Form
	{
		////////////////////////////////////////////////////////
		//
		// Constant strings used for Helpid's
		//
        private const string HIDC_UNDERLAYATTACH_NAMECOMBOBOX =
								"HIDC_UNDERLAYATTACH_NAMECOMBOBOX";

        /// <summary>
        /// Each of these help IDs is paired with one control in the constructor through
        /// m_helpProvider.Add, so F1 on that control opens its own topic.
        /// </summary>
        private const string HIDC_UNDERLAYATTACH_PATHTYPECOMBOBOX =
								"HIDC_UNDERLAYATTACH_PATHTYPECOMBOBOX";

        private const string HIDC_UNDERLAYATTACH_ITEMSLISTBOX =
								"HIDC_UNDERLAYATTACH_ITEMSLISTBOX";

        private const string HIDC_UNDERLAYATTACH_SAVEDPATHLABEL =
								"HIDC_UNDERLAYATTACH_SAVEDPATHLABEL";

        private const string HIDC_UNDERLAYATTACH_FOUNDINPATHLABEL =
								"HIDC_UNDERLAYATTACH_FOUNDINPATHLABEL";

        private const string HIDC_UNDERLAYATTACH_POSITIONGROUP =
								"HIDC_UNDERLAYATTACH_POSITIONGROUP";

        private const string HIDC_UNDERLAYATTACH_SCALEGROUP =
								"HIDC_UNDERLAYATTACH_SCALEGROUP";

        private const string HIDC_UNDERLAYATTACH_ROTATIONGROUP =
								"HIDC_UNDERLAYATTACH_ROTATIONGROUP";

        private const string HIDC_UNDERLAYATTACH_POSITIONXTEXT =
								"HIDC_UNDERLAYATTACH_POSITIONXTEXT";

        private const string HIDC_UNDERLAYATTACH_POSITIONYTEXT =
								"HIDC_UNDERLAYATTACH_POSITIONYTEXT";

        private const string HIDC_UNDERLAYATTACH_POSITIONZTEXT =
								"HIDC_UNDERLAYATTACH_POSITIONZTEXT";							

        private const string HIDC_UNDERLAYATTACH_PATHTYPEGROUP =
								"HIDC_UNDERLAYATTACH_PATHTYPEGROUP";

        private const string HIDC_UNDERLAYATTACH_SCALECHECKBOX =
								"HIDC_UNDERLAYATTACH_SCALECHECKBOX";

        private const string HIDC_UNDERLAYATTACH_POSITIONCHECKBOX =
								"HIDC_UNDERLAYATTACH_POSITIONCHECKBOX";

        private const string HIDC_UNDERLAYATTACH_ROTATIONCHECKBOX =
								"HIDC_UNDERLAYATTACH_ROTATIONCHECKBOX";

        private const string HIDC_UNDERLAYATTACH_BTNBROWSE =
								"HIDC_UNDERLAYATTACH_BTNBROWSE";

		private const string HIDC_UNDERLAYATTACH_MASTERUNITS =
								"HIDC_UNDERLAYATTACH_MASTERUNITS";

		private const string HIDC_UNDERLAYATTACH_SUBUNITS =
								"HIDC_UNDERLAYATTACH_SUBUNITS";

		private const string HIDC_UNDERLAYATTACH_ROTAITONTEXT =
								"HIDC_UNDERLAYATTACH_ROTAITONTEXT";

		private const string HIDC_UNDERLAYATTACH_SCALETEXT =
								"HIDC_UNDERLAYATTACH_SCALETEXT";
		//
		////////////////////////////////////////////////////////

		//private class member data
		private System.Windows.Forms.Button btn_ok;
		private System.Windows.Forms.Button btn_cancel;
		private System.Windows.Forms.Button btn_help;
		/// <summary>
		/// Holds the UnderlayItem objects of the selected file, bound through DataSource; its items
		/// are disposed whenever a new file is bound and again in Dispose.
		/// </summary>
		private ToolTipListBox ListBox;
		private System.Windows.Forms.GroupBox groupBoxInsertionPoint; 
		private System.Windows.Forms.GroupBox groupBoxRotation; 
		private System.Windows.Forms.Label labelListBox; 
		private System.Windows.Forms.ComboBox comboBoxName; 
		private System.Windows.Forms.Label labelName; 
		private System.Windows.Forms.CheckBox checkBoxSpecifyInsertionPt; 
		private System.Windows.Forms.GroupBox groupBoxScale; 
		private System.Windows.Forms.GroupBox groupBoxPathType; 
		private System.Windows.Forms.ComboBox comboBoxPathType; 
		private System.Windows.Forms.TextBox textBoxXpos; 
		private System.Windows.Forms.TextBox textBoxYpos; 
		private System.Windows.Forms.TextBox textBoxZpos; 
		private System.Windows.Forms.CheckBox checkBoxSpecifyScale; 
		private System.Windows.Forms.TextBox textBoxScale;
		private System.Windows.Forms.Label labelAngle;
		private System.Windows.Forms.Button buttonBrowse;
		private System.Windows.Forms.Label labelY; 
		private System.Windows.Forms.Label labelZ; 
		private System.Windows.Forms.Label labelX; 
		/// <summary>
		/// Designer container, disposed in Dispose only when it is not null.
		/// </summary>
		private System.ComponentModel.Container components=null;
		private System.Windows.Forms.CheckBox checkBoxSpecifyRotation; 
        private System.Windows.Forms.TextBox textBoxRotation;
        private System.Windows.Forms.Panel panelInsertionInfo;
        private System.Windows.Forms.Panel panelNameandBrowse;  
               
        /// <summary>
        /// Its topic and prefix are built from the descriptor's DisplayName, so each underlay type
        /// gets its own help pages.
        /// </summary>
        private Autodesk.AutoCAD.Internal.Forms.HelpProvider m_helpProvider;
        private System.Windows.Forms.Label labelSavedPath;
        private System.Windows.Forms.Label labelFoundIn;

        /// <summary>
        /// Path of the file that the dialog was opened for or that Browse last picked; OnLoad and
        /// ReplaceCurrentUnderlayWith build the provisional definition from it.
        /// </summary>
        private string m_IncomingFile;
        /// <summary>
        /// Key under which the provisional definition for IncomingFile was stored in the type
        /// dictionary. It is null until OnLoad ends, and stays null when the user cancelled the key
        /// prompt.
        /// </summary>
        private string m_IncomingKey;

        /// <summary>
        /// False while OnLoad fills the controls, so that updatePathToType does not show the
        /// relative-path warning during setup.
        /// </summary>
        private bool m_bDisplayMessages;

		/// <summary>
		/// Last master/sub units choice made while the radio group was enabled; DgnItemChangeHelper
		/// restores it when the group is enabled again. It starts true, matching the designer
		/// default of MasterUnitsBtn.
		/// </summary>
		private bool m_bOldUseMasterUnits;

        private UnderlayFileDescriptor m_underlayFileDesc;
        /// <summary>
        /// Definition type taken from the descriptor; it selects the dictionary key and the type
        /// created by Activator.CreateInstance, and it turns on the DGN and DWF branches.
        /// </summary>
        private Type m_underlayDefType;
        private UnderlayHost m_host;

        /// <summary>
        /// Items of the current file when they were already read, either passed in by the caller or
        /// read by Browse; null means the next name change has to reopen the file.
        /// </summary>
        private UnderlayItem[] m_sheets;

		/// <summary>
		/// One-shot flag read by comboBoxName_SelectedIndexChanged: when true, the next selection
		/// change binds m_sheets instead of reading the file again, and the flag is then cleared.
		/// </summary>
		private bool m_bAlreadyCalledGetFile;

		private System.Windows.Forms.Label contentMessage;

		/// <summary>
		/// Only this button has a CheckedChanged handler; the two buttons share a group, so a click
		/// on SubUnitsBtn also changes this one and raises that handler.
		/// </summary>
		private System.Windows.Forms.RadioButton MasterUnitsBtn;
		private System.Windows.Forms.RadioButton SubUnitsBtn;
		private System.Windows.Forms.GroupBox ConversionUnitsGroup;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;

        private System.Windows.Forms.Label labelFoundInText;
        private System.Windows.Forms.ToolTip FoundInToolTip;
        private System.Windows.Forms.Label labelSavedPathText;
        private System.Windows.Forms.ToolTip SavedPathToolTip;

        /// <summary>
        /// Keys of every definition of this type found at load, loaded or not; DgnItemChangeHelper
        /// checks a sheet's key against them to lock the units choice.
        /// </summary>
        private ArrayList m_existingUnderlayDefs;
 
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="host"></param>
        /// <param name="sheets"></param>
        /// <param name="desc"></param>
        public AttachUnderlayDialog(UnderlayHost host, UnderlayItem[] sheets, 
            UnderlayFileDescriptor desc)
        {
            // The descriptor supplies the definition type, display name and file filter used
            // across the dialog, so it must not be null.
            m_underlayFileDesc = desc;
            m_underlayDefType = desc.DefinitionType;
            m_host = host;
   			m_sheets = sheets;    
			m_existingUnderlayDefs = new ArrayList();
			m_bOldUseMasterUnits = true;

            // The help provider is created before InitializeComponent, and the controls are
            // registered with it once they exist.
            m_helpProvider = new Autodesk.AutoCAD.Internal.Forms.HelpProvider();
            m_helpProvider.HelpTopic = desc.DisplayName + "ATTACH";
            m_helpProvider.HelpPrefix = desc.DisplayName + "A";

			// The InitializeComponent() call is required for Windows Forms
			// designer support.
			InitializeComponent();

			// add help to controls that use F1
			m_helpProvider.Add(comboBoxName, HIDC_UNDERLAYATTACH_NAMECOMBOBOX);
			m_helpProvider.Add(comboBoxPathType, HIDC_UNDERLAYATTACH_PATHTYPECOMBOBOX);
			m_helpProvider.Add(ListBox, HIDC_UNDERLAYATTACH_ITEMSLISTBOX);
			m_helpProvider.Add(labelSavedPath, HIDC_UNDERLAYATTACH_SAVEDPATHLABEL);
			m_helpProvider.Add(labelFoundIn, HIDC_UNDERLAYATTACH_FOUNDINPATHLABEL);
			m_helpProvider.Add(groupBoxInsertionPoint, HIDC_UNDERLAYATTACH_POSITIONGROUP);
			m_helpProvider.Add(groupBoxScale, HIDC_UNDERLAYATTACH_SCALEGROUP);
			m_helpProvider.Add(groupBoxRotation, HIDC_UNDERLAYATTACH_ROTATIONGROUP);
			m_helpProvider.Add(textBoxXpos, HIDC_UNDERLAYATTACH_POSITIONXTEXT);
			m_helpProvider.Add(textBoxYpos, HIDC_UNDERLAYATTACH_POSITIONYTEXT);
			m_helpProvider.Add(textBoxZpos, HIDC_UNDERLAYATTACH_POSITIONZTEXT);
			m_helpProvider.Add(groupBoxPathType, HIDC_UNDERLAYATTACH_PATHTYPEGROUP);
			m_helpProvider.Add(checkBoxSpecifyScale, HIDC_UNDERLAYATTACH_SCALECHECKBOX);
			m_helpProvider.Add(checkBoxSpecifyInsertionPt, HIDC_UNDERLAYATTACH_POSITIONCHECKBOX);
			m_helpProvider.Add(checkBoxSpecifyRotation, HIDC_UNDERLAYATTACH_ROTATIONCHECKBOX);
			m_helpProvider.Add(buttonBrowse, HIDC_UNDERLAYATTACH_BTNBROWSE);
			m_helpProvider.Add(textBoxScale, HIDC_UNDERLAYATTACH_SCALETEXT);
			m_helpProvider.Add(textBoxRotation, HIDC_UNDERLAYATTACH_ROTAITONTEXT);
			m_helpProvider.Add(MasterUnitsBtn, HIDC_UNDERLAYATTACH_MASTERUNITS);
			m_helpProvider.Add(SubUnitsBtn, HIDC_UNDERLAYATTACH_SUBUNITS);

			// The standard buttons use fixed help IDs rather than the underlay-specific constants
			// above.
			m_helpProvider.Add(btn_ok, "HIDOK");
			m_helpProvider.Add(btn_cancel, "HIDCANCEL");
			m_helpProvider.Add(btn_help, "HIDHELP");
			
			
            // The title resource is a format string that takes the display name, and the same
            // title is reused as the caption of the message boxes below.
            this.Text = string.Format(LocalResources.GetString("IDS_ATTACHDIALOGTITLE"),
                desc.DisplayName);

            // The list label resource key is built from the display name, so every underlay type
            // needs its own IDS_<name>LISTBOXLABEL entry.
            labelListBox.Text = LocalResources.GetString(
                string.Format("IDS_{0}LISTBOXLABEL", desc.DisplayName));

            // DWF items have no units choice, so the radio group is taken out of the layout table
            // and the table is reduced to its single list row.
            if (m_underlayDefType == typeof(DwfDefinition))
            {
                tableLayoutPanel1.Controls.Remove(ConversionUnitsGroup);
                tableLayoutPanel1.RowCount = 1;
            }
        }

		///////////////////////////////////////////////////////////////////////
		//
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
                // Disposes the UnderlayItem objects that the list box currently shows, then the
                // ones in m_sheets; when the list is bound to m_sheets, both loops reach the same
                // objects.
                for( int intItem = 0; intItem < ListBox.Items.Count; intItem++ )
                {
                    ((UnderlayItem)ListBox.Items[intItem]).Dispose();
                }

                if (m_sheets != null)
                {
                    for (int intItem = 0; intItem < m_sheets.Length; intItem++)
                    {
                        m_sheets[intItem].Dispose();
                    }
                }

				// The tooltips are created without the components container in
				// InitializeComponent, so they are disposed here by hand.
				SavedPathToolTip.Dispose();
				FoundInToolTip.Dispose();

				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
			// A full collection and a wait for pending finalizers are forced after disposal, so
			// finalizers of wrappers released above run before the dialog returns.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}


		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AttachUnderlayDialog));
            this.btn_ok = new System.Windows.Forms.Button();
            this.btn_cancel = new System.Windows.Forms.Button();
            this.btn_help = new System.Windows.Forms.Button();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.ListBox = new Autodesk.AutoCAD.Underlay.ToolTipListBox();
            this.groupBoxInsertionPoint = new System.Windows.Forms.GroupBox();
            this.textBoxZpos = new System.Windows.Forms.TextBox();
            this.textBoxYpos = new System.Windows.Forms.TextBox();
            this.textBoxXpos = new System.Windows.Forms.TextBox();
            this.labelY = new System.Windows.Forms.Label();
            this.labelZ = new System.Windows.Forms.Label();
            this.labelX = new System.Windows.Forms.Label();
            this.checkBoxSpecifyInsertionPt = new System.Windows.Forms.CheckBox();
            this.groupBoxRotation = new System.Windows.Forms.GroupBox();
            this.textBoxRotation = new System.Windows.Forms.TextBox();
            this.checkBoxSpecifyRotation = new System.Windows.Forms.CheckBox();
            this.labelAngle = new System.Windows.Forms.Label();
            this.groupBoxScale = new System.Windows.Forms.GroupBox();
            this.textBoxScale = new System.Windows.Forms.TextBox();
            this.checkBoxSpecifyScale = new System.Windows.Forms.CheckBox();
            this.groupBoxPathType = new System.Windows.Forms.GroupBox();
            this.comboBoxPathType = new System.Windows.Forms.ComboBox();
            this.labelListBox = new System.Windows.Forms.Label();
            this.comboBoxName = new System.Windows.Forms.ComboBox();
            this.labelName = new System.Windows.Forms.Label();
            this.panelInsertionInfo = new System.Windows.Forms.Panel();
            this.panelNameandBrowse = new System.Windows.Forms.Panel();
            this.labelSavedPathText = new System.Windows.Forms.Label();
            this.SavedPathToolTip = new System.Windows.Forms.ToolTip();
            this.SavedPathToolTip.AutoPopDelay = 10000;
            this.labelFoundInText = new System.Windows.Forms.Label();
            this.FoundInToolTip = new System.Windows.Forms.ToolTip();
            this.FoundInToolTip.AutoPopDelay = 10000;
            this.labelSavedPath = new System.Windows.Forms.Label();
            this.labelFoundIn = new System.Windows.Forms.Label();
            this.contentMessage = new System.Windows.Forms.Label();
            this.MasterUnitsBtn = new System.Windows.Forms.RadioButton();
            this.SubUnitsBtn = new System.Windows.Forms.RadioButton();
            this.ConversionUnitsGroup = new System.Windows.Forms.GroupBox();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.groupBoxInsertionPoint.SuspendLayout();
            this.groupBoxRotation.SuspendLayout();
            this.groupBoxScale.SuspendLayout();
            this.groupBoxPathType.SuspendLayout();
            this.panelInsertionInfo.SuspendLayout();
            this.panelNameandBrowse.SuspendLayout();
            this.ConversionUnitsGroup.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btn_ok
            // 
            resources.ApplyResources(this.btn_ok, "btn_ok");
            this.btn_ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btn_ok.Name = "btn_ok";
            this.btn_ok.Click += new System.EventHandler(this.btn_ok_Click);
            // 
            // btn_cancel
            // 
            resources.ApplyResources(this.btn_cancel, "btn_cancel");
            this.btn_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btn_cancel.Name = "btn_cancel";
            // 
            // btn_help
            // 
            resources.ApplyResources(this.btn_help, "btn_help");
            this.btn_help.Name = "btn_help";
            this.btn_help.Click += new System.EventHandler(this.btn_help_Click);
            // 
            // buttonBrowse
            // 
            resources.ApplyResources(this.buttonBrowse, "buttonBrowse");
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
            // 
            // ListBox
            // 
            resources.ApplyResources(this.ListBox, "ListBox");
            this.ListBox.Name = "ListBox";
            this.ListBox.SelectedIndexChanged += new System.EventHandler(this.ListBox_SelectedIndexChanged);
            // 
            // groupBoxInsertionPoint
            // 
            this.groupBoxInsertionPoint.Controls.Add(this.textBoxZpos);
            this.groupBoxInsertionPoint.Controls.Add(this.textBoxYpos);
            this.groupBoxInsertionPoint.Controls.Add(this.textBoxXpos);
            this.groupBoxInsertionPoint.Controls.Add(this.labelY);
            this.groupBoxInsertionPoint.Controls.Add(this.labelZ);
            this.groupBoxInsertionPoint.Controls.Add(this.labelX);
            this.groupBoxInsertionPoint.Controls.Add(this.checkBoxSpecifyInsertionPt);
            this.groupBoxInsertionPoint.Cursor = System.Windows.Forms.Cursors.Default;
            this.groupBoxInsertionPoint.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxInsertionPoint.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            resources.ApplyResources(this.groupBoxInsertionPoint, "groupBoxInsertionPoint");
            this.groupBoxInsertionPoint.Name = "groupBoxInsertionPoint";
            this.groupBoxInsertionPoint.TabStop = false;
            // 
            // textBoxZpos
            // 
            resources.ApplyResources(this.textBoxZpos, "textBoxZpos");
            this.textBoxZpos.Name = "textBoxZpos";
            this.textBoxZpos.ReadOnly = true;
            this.textBoxZpos.Leave += new System.EventHandler(this.textBox_Leave);
            // 
            // textBoxYpos
            // 
            resources.ApplyResources(this.textBoxYpos, "textBoxYpos");
            this.textBoxYpos.Name = "textBoxYpos";
            this.textBoxYpos.ReadOnly = true;
            this.textBoxYpos.Leave += new System.EventHandler(this.textBox_Leave);
            // 
            // textBoxXpos
            // 
            resources.ApplyResources(this.textBoxXpos, "textBoxXpos");
            this.textBoxXpos.Name = "textBoxXpos";
            this.textBoxXpos.ReadOnly = true;
            this.textBoxXpos.Leave += new System.EventHandler(this.textBox_Leave);
            // 
            // labelY
            // 
            this.labelY.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.labelY, "labelY");
            this.labelY.Name = "labelY";
            // 
            // labelZ
            // 
            this.labelZ.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.labelZ, "labelZ");
            this.labelZ.Name = "labelZ";
            // 
            // labelX
            // 
            this.labelX.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.labelX, "labelX");
            this.labelX.Name = "labelX";
            // 
            // checkBoxSpecifyInsertionPt
            // 
            this.checkBoxSpecifyInsertionPt.Checked = true;
            this.checkBoxSpecifyInsertionPt.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.checkBoxSpecifyInsertionPt, "checkBoxSpecifyInsertionPt");
            this.checkBoxSpecifyInsertionPt.ForeColor = System.Drawing.SystemColors.ControlText;
            this.checkBoxSpecifyInsertionPt.Name = "checkBoxSpecifyInsertionPt";
            this.checkBoxSpecifyInsertionPt.CheckedChanged += new System.EventHandler(this.checkBox_CheckedChanged);
            // 
            // groupBoxRotation
            // 
            this.groupBoxRotation.BackColor = System.Drawing.SystemColors.Control;
            this.groupBoxRotation.Controls.Add(this.textBoxRotation);
            this.groupBoxRotation.Controls.Add(this.checkBoxSpecifyRotation);
            this.groupBoxRotation.Controls.Add(this.labelAngle);
            this.groupBoxRotation.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxRotation.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            resources.ApplyResources(this.groupBoxRotation, "groupBoxRotation");
            this.groupBoxRotation.Name = "groupBoxRotation";
            this.groupBoxRotation.TabStop = false;
            // 
            // textBoxRotation
            // 
            resources.ApplyResources(this.textBoxRotation, "textBoxRotation");
            this.textBoxRotation.Name = "textBoxRotation";
            this.textBoxRotation.Leave += new System.EventHandler(this.textBox_Leave);
            // 
            // checkBoxSpecifyRotation
            // 
            resources.ApplyResources(this.checkBoxSpecifyRotation, "checkBoxSpecifyRotation");
            this.checkBoxSpecifyRotation.ForeColor = System.Drawing.SystemColors.ControlText;
            this.checkBoxSpecifyRotation.Name = "checkBoxSpecifyRotation";
            this.checkBoxSpecifyRotation.CheckedChanged += new System.EventHandler(this.checkBox_CheckedChanged);
            // 
            // labelAngle
            // 
            this.labelAngle.BackColor = System.Drawing.SystemColors.Control;
            this.labelAngle.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.labelAngle, "labelAngle");
            this.labelAngle.Name = "labelAngle";
            // 
            // groupBoxScale
            // 
            this.groupBoxScale.Controls.Add(this.textBoxScale);
            this.groupBoxScale.Controls.Add(this.checkBoxSpecifyScale);
            this.groupBoxScale.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxScale.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            resources.ApplyResources(this.groupBoxScale, "groupBoxScale");
            this.groupBoxScale.Name = "groupBoxScale";
            this.groupBoxScale.TabStop = false;
            // 
            // textBoxScale
            // 
            resources.ApplyResources(this.textBoxScale, "textBoxScale");
            this.textBoxScale.Name = "textBoxScale";
            this.textBoxScale.ReadOnly = true;
            this.textBoxScale.Leave += new System.EventHandler(this.textBox_Leave);
            // 
            // checkBoxSpecifyScale
            // 
            this.checkBoxSpecifyScale.Checked = true;
            this.checkBoxSpecifyScale.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(this.checkBoxSpecifyScale, "checkBoxSpecifyScale");
            this.checkBoxSpecifyScale.ForeColor = System.Drawing.SystemColors.ControlText;
            this.checkBoxSpecifyScale.Name = "checkBoxSpecifyScale";
            this.checkBoxSpecifyScale.CheckedChanged += new System.EventHandler(this.checkBox_CheckedChanged);
            // 
            // groupBoxPathType
            // 
            this.groupBoxPathType.Controls.Add(this.comboBoxPathType);
            this.groupBoxPathType.Cursor = System.Windows.Forms.Cursors.Default;
            this.groupBoxPathType.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.groupBoxPathType.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            resources.ApplyResources(this.groupBoxPathType, "groupBoxPathType");
            this.groupBoxPathType.Name = "groupBoxPathType";
            this.groupBoxPathType.TabStop = false;
            // 
            // comboBoxPathType
            // 
            this.comboBoxPathType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.comboBoxPathType, "comboBoxPathType");
            this.comboBoxPathType.Items.AddRange(new object[] {
            resources.GetString("comboBoxPathType.Items"),
            resources.GetString("comboBoxPathType.Items1"),
            resources.GetString("comboBoxPathType.Items2")});
            this.comboBoxPathType.Name = "comboBoxPathType";
            this.comboBoxPathType.SelectedIndexChanged += new System.EventHandler(this.comboBoxPathType_SelectedIndexChanged);
            // 
            // labelListBox
            // 
            resources.ApplyResources(this.labelListBox, "labelListBox");
            this.labelListBox.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.labelListBox.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelListBox.Name = "labelListBox";
            // 
            // comboBoxName
            // 
            this.comboBoxName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this.comboBoxName, "comboBoxName");
            this.comboBoxName.Name = "comboBoxName";
            this.comboBoxName.SelectedIndexChanged += new System.EventHandler(this.comboBoxName_SelectedIndexChanged);
            // 
            // labelName
            // 
            this.labelName.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.labelName, "labelName");
            this.labelName.Name = "labelName";
            // 
            // panelInsertionInfo
            // 
            resources.ApplyResources(this.panelInsertionInfo, "panelInsertionInfo");
            this.panelInsertionInfo.Controls.Add(this.groupBoxScale);
            this.panelInsertionInfo.Controls.Add(this.groupBoxPathType);
            this.panelInsertionInfo.Controls.Add(this.groupBoxInsertionPoint);
            this.panelInsertionInfo.Controls.Add(this.groupBoxRotation);
            this.panelInsertionInfo.Name = "panelInsertionInfo";
            // 
            // panelNameandBrowse
            // 
            resources.ApplyResources(this.panelNameandBrowse, "panelNameandBrowse");
            this.panelNameandBrowse.Controls.Add(this.labelSavedPathText);
            this.panelNameandBrowse.Controls.Add(this.labelFoundInText);
            this.panelNameandBrowse.Controls.Add(this.labelSavedPath);
            this.panelNameandBrowse.Controls.Add(this.labelFoundIn);
            this.panelNameandBrowse.Controls.Add(this.comboBoxName);
            this.panelNameandBrowse.Controls.Add(this.buttonBrowse);
            this.panelNameandBrowse.Controls.Add(this.labelName);
            this.panelNameandBrowse.Name = "panelNameandBrowse";
            // 
            // labelSavedPathText
            // 
            this.labelSavedPathText.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.labelSavedPathText, "labelSavedPathText");
            this.labelSavedPathText.Name = "labelSavedPathText";
            // 
            // labelFoundInText
            // 
            this.labelFoundInText.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.labelFoundInText, "labelFoundInText");
            this.labelFoundInText.Name = "labelFoundInText";
            // 
            // labelSavedPath
            // 
            this.labelSavedPath.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.labelSavedPath, "labelSavedPath");
            this.labelSavedPath.Name = "labelSavedPath";
            // 
            // labelFoundIn
            // 
            this.labelFoundIn.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.labelFoundIn, "labelFoundIn");
            this.labelFoundIn.Name = "labelFoundIn";
            // 
            // contentMessage
            // 
            this.contentMessage.CausesValidation = false;
            this.contentMessage.FlatStyle = System.Windows.Forms.FlatStyle.System;
            resources.ApplyResources(this.contentMessage, "contentMessage");
            this.contentMessage.Name = "contentMessage";
            this.contentMessage.UseMnemonic = false;
            // 
            // MasterUnitsBtn
            // 
            resources.ApplyResources(this.MasterUnitsBtn, "MasterUnitsBtn");
            this.MasterUnitsBtn.Checked = true;
            this.MasterUnitsBtn.Name = "MasterUnitsBtn";
            this.MasterUnitsBtn.TabStop = true;
            this.MasterUnitsBtn.UseVisualStyleBackColor = true;
            this.MasterUnitsBtn.CheckedChanged += new System.EventHandler(this.MasterUnitsBtn_CheckedChanged);
            // 
            // SubUnitsBtn
            // 
            resources.ApplyResources(this.SubUnitsBtn, "SubUnitsBtn");
            this.SubUnitsBtn.Name = "SubUnitsBtn";
            this.SubUnitsBtn.TabStop = true;
            this.SubUnitsBtn.UseVisualStyleBackColor = true;
            // 
            // ConversionUnitsGroup
            // 
            this.ConversionUnitsGroup.Controls.Add(this.SubUnitsBtn);
            this.ConversionUnitsGroup.Controls.Add(this.MasterUnitsBtn);
            resources.ApplyResources(this.ConversionUnitsGroup, "ConversionUnitsGroup");
            this.ConversionUnitsGroup.Name = "ConversionUnitsGroup";
            this.ConversionUnitsGroup.TabStop = false;
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.Controls.Add(this.ConversionUnitsGroup, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.ListBox, 0, 0);
            resources.ApplyResources(this.tableLayoutPanel1, "tableLayoutPanel1");
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            // 
            // AttachUnderlayDialog
            // 
            this.AcceptButton = this.btn_ok;
            resources.ApplyResources(this, "$this");
            this.CancelButton = this.btn_cancel;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Controls.Add(this.contentMessage);
            this.Controls.Add(this.panelNameandBrowse);
            this.Controls.Add(this.btn_help);
            this.Controls.Add(this.btn_cancel);
            this.Controls.Add(this.btn_ok);
            this.Controls.Add(this.panelInsertionInfo);
            this.Controls.Add(this.labelListBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.HelpButton = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AttachUnderlayDialog";
            this.ShowInTaskbar = false;
            this.KeyPreview = true;
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.AttachUnderlayDialog_KeyDown);
            this.groupBoxInsertionPoint.ResumeLayout(false);
            this.groupBoxInsertionPoint.PerformLayout();
            this.groupBoxRotation.ResumeLayout(false);
            this.groupBoxRotation.PerformLayout();
            this.groupBoxScale.ResumeLayout(false);
            this.groupBoxScale.PerformLayout();
            this.groupBoxPathType.ResumeLayout(false);
            this.panelInsertionInfo.ResumeLayout(false);
            this.panelNameandBrowse.ResumeLayout(false);
            this.ConversionUnitsGroup.ResumeLayout(false);
            this.ConversionUnitsGroup.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		//
		///////////////////////////////////////////////////////////////////////


        /// <summary>
        /// Full path for underlay (possible etransmit)
        /// </summary>
        public string IncomingFile 
        {
            // Plain backing-field access. Callers set it before the dialog is shown, because
            // OnLoad builds the first entry from it.
            get { return m_IncomingFile; }
            set { m_IncomingFile = value; }
        }

        /// <summary>
        /// Set initial state of some controls
        /// </summary>
        /// <param name="settings"></param>
        /// <param name="disableFileControls"></param>
        public void SetInitialState(UnderlayAttachDlgSettings settings, bool disableFileControls)
        {
            // Setting Checked raises checkBox_CheckedChanged only when the value actually changes,
            // and that handler flips the paired text boxes, so their read-only state follows the
            // saved checks.
            checkBoxSpecifyScale.Checked = settings.ScaleCheck;
            checkBoxSpecifyRotation.Checked = settings.RotationCheck;
            checkBoxSpecifyInsertionPt.Checked = settings.InsertionCheck;

            // When the file is fixed by the caller, the name, browse and path-type controls are
            // locked and the path type is forced to index 1, the second entry, which
            // updatePathToType treats as relative.
            if (disableFileControls)
            {
                comboBoxName.Enabled = false;
                buttonBrowse.Enabled = false;
                comboBoxPathType.Enabled = false;
                comboBoxPathType.SelectedIndex = 1;
            }
            else
            {
                // The stored index raises comboBoxPathType_SelectedIndexChanged right away; before
                // OnLoad the name combo is empty, so updatePathToType finds no selection to
                // update.
                comboBoxPathType.SelectedIndex = settings.PathTypeIndex;
            }
        }

		////////////////////////////////////////////////////////
		//
		// Helper function to add ellipsed text to a control 
		//
		private static bool AddEllipsedText(Label label, string text)
		{
			// A separate string instance is copied from text because TextFormatFlags.ModifyString
			// lets DrawText rewrite the string it is given, and the original is still needed for
			// the comparison at the end.
			StringBuilder sb = new StringBuilder(text);

			String toDisplay = sb.ToString();

			// Measures whatever the label already shows; UpdateLabels empties the label first, so
			// here the width comes from empty text.
			Size textSize = TextRenderer.MeasureText(label.Text, label.Font);

			Rectangle displayRect = label.ClientRectangle;

			// Inflate with a negative width narrows the rectangle on both sides by the measured
			// width, leaving the room the new text may use.
			displayRect.Inflate(-textSize.Width, 0);

			// Drawing with PathEllipsis and ModifyString shortens toDisplay to what fits in
			// displayRect. The pixels drawn here are replaced when the label repaints its own
			// Text.
			using (Graphics graphics = Graphics.FromHwnd(label.Handle))
				TextRenderer.DrawText(graphics,
									toDisplay,
									label.Font,
									displayRect,
									System.Drawing.Color.Black,
									TextFormatFlags.ModifyString | 
									TextFormatFlags.PathEllipsis);
									
			// The text is appended rather than assigned, so anything already in the label stays in
			// front of it.
			label.Text += toDisplay;

			// Returns true when the drawing call shortened the text; callers then enable a tooltip
			// that shows the full string.
			return(toDisplay != text);
		}
		//
		// Helper function to add ellipsed text to a control 
		//
		////////////////////////////////////////////////////////
	
		// called when names change to update labels
        // For DGN - This function gets called after we setup the combo box inside OnLoad.
        //           Point of Trivia, when OnLoad is executed SelectedIndex is not equal to -1.
        private void UpdateLabels()
        {
            // Update labelSavedPath and labelFoundIn to
            // store the path of the underlay and the
            // selected directory for relative paths
            if (comboBoxName.SelectedIndex >= 0)
            {
                // Both labels are cleared first because AddEllipsedText appends and measures the
                // label's existing text.
                labelSavedPathText.Text = "";
                labelFoundInText.Text = "";

				// Always call AddEllipsedText() first before we set the tooltip....
				// AddEllipsedText() can reset the tooltip also
				bool ellipsedText = AddEllipsedText(labelSavedPathText, (string)comboBoxName.SelectedValue);

				// In case the add trims the text, have a tooltip available to the user
				if(ellipsedText)
				{
					// SelectedValue is the FullPath, RelPath or NoPath of the entry, whichever
					// updatePathToType last set as ValueMember, so the saved-path label shows the
					// form that will be stored.
					SavedPathToolTip.SetToolTip(this.labelSavedPathText, (string)comboBoxName.SelectedValue);
					SavedPathToolTip.Active = true;
				}
				else
				{
					SavedPathToolTip.Active = false;
				}

				// found in label is the existing filename --
                // this tells the user where we found the old one to reload (if it exists)
                string foundIn = ""; // If it doesn't exist, this is the text we display
                // The key picks the definition in the type dictionary; if it is absent or the
                // definition is not loaded, the found-in label stays empty.
                string key = ((UnderlayFileInfo)comboBoxName.SelectedItem).Key;

                // This needs an open top transaction on the active document; without one,
                // GetObject below would fail.
                Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
                Transaction tr = db.TransactionManager.TopTransaction;

                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

                ObjectId defId;
                string dictKey = UnderlayDefinition.GetDictionaryKey(m_underlayDefType);
                // GetAt is called without a Contains check, so the type dictionary must already
                // exist; OnLoad and ReplaceCurrentUnderlayWith create it when they add a
                // definition.
                DBDictionary udDict = (DBDictionary)tr.GetObject(nod.GetAt(dictKey),
                    OpenMode.ForRead);
                if (udDict.Contains(key))
                {
					// If it already exists, use that for the display text
					defId = udDict.GetAt(key);
					UnderlayDefinition ud = (UnderlayDefinition)tr.GetObject(defId, OpenMode.ForRead);

					// Only a loaded definition has a meaningful ActiveFileName, so unloaded ones
					// leave the label blank.
					if (ud.Loaded)
                    {
						foundIn = ud.ActiveFileName;
					}
				}

				// Always call AddEllipsedText() first before we set the tooltip....
				// AddEllipsedText() can reset the tooltip also
				ellipsedText = AddEllipsedText(labelFoundInText, foundIn);

				// Same rule as for the saved path: the tooltip carrying the full path is active
				// only when the label had to shorten it.
				if(ellipsedText)
				{
					FoundInToolTip.SetToolTip(this.labelFoundInText, foundIn);
					FoundInToolTip.Active = true;
				}
				else
				{
					FoundInToolTip.Active = false;
				}
			}
        }
        
        // throws exception for caller - caller may want to change ui control state
        // if the exception is thrown
        //
        // only returns null if bThrowException is false and we throw an exception
        // empty files return an UnderlayItem[] with 0 length and not throwing an exception
        //
        /// <summary>
        /// Traverse sheets within underlay file
        /// </summary>
        /// <param name="path">Path of file</param>
        /// <param name="host">Underlay host</param>
        /// <param name="desc">File type information</param>
        /// <returns>Sheets</returns>
        public static UnderlayItem[] GetSheets(string path, UnderlayHost host, 
            UnderlayFileDescriptor desc, bool bThrowException,
            bool bDisplayMessageBox)
        {
            // Returns the items of the file at path, or handles failures according to the two
            // flags. With bThrowException true the Autodesk runtime exception is rethrown after
            // reporting; otherwise null is returned. Reporting is a message box or task dialog
            // when bDisplayMessageBox is true, else a command-line message.
            UnderlayItem[] sheets;
            
            string msg;

            try
            {
                // The items are copied into an array before the using block ends and disposes the
                // UnderlayFile, so the caller keeps references that do not depend on the file
                // object.
                using (UnderlayFile file = host.GetFile(path, null))
                {
					sheets = new UnderlayItem[file.Items.Count];

					file.Items.CopyTo(sheets, 0);

                    // A file with no items is turned into an InvalidInput error, so it follows the
                    // same reporting path as an unreadable file and never yields an empty array.
                    if (sheets.Length == 0)
                    {
                        throw new Exception(ErrorStatus.InvalidInput);
                    }
                    
                    return sheets;
                }
            }

            catch (Exception ex)
            {
                // Error statuses outside the ErrorStatus names used below are compared by number;
                // this case builds its message from the path plus two strings loaded from the
                // AutoCAD resource module.
                if ((int)ex.ErrorStatus == 1203)
                {
                    const int DetailsResourceString = 25726;
                    int resourceId = 25728;
                    string detailsString = Autodesk.AutoCAD.Internal.UnmanagedResource.LoadString(
                        Autodesk.AutoCAD.Internal.UnmanagedResource.AcadResourceHandle, 
                        resourceId);

                    msg = path + "\n\n" + detailsString + "\n"
                        + Autodesk.AutoCAD.Internal.UnmanagedResource.LoadString(
                            Autodesk.AutoCAD.Internal.UnmanagedResource.AcadResourceHandle, 
                            DetailsResourceString);
                }

                else if (ex.ErrorStatus == ErrorStatus.InvalidInput)
                {
                    // Only DGN with message boxes on gets the dedicated task dialog; it returns or
                    // rethrows straight away and skips the shared message box at the end of the
                    // handler.
                    string upperDescName = desc.DisplayName.ToUpper();
                    if (bDisplayMessageBox && upperDescName.Equals("DGN"))
                    {
                        Dictionary<string, string> dyn_dict = new Dictionary<string, string>();
                        dyn_dict.Add("FullPathToFile", path);
                        dyn_dict.Add("ImportOrAttach", LocalResources.GetString("ERR_ATTACH"));

                        // The task dialog text takes the file path and the localized attach
                        // wording through the named values in dyn_dict.
                        TaskDialog td = TaskDialog.CreateFromFile(
							AcadTaskDialogs.Source(),
                            AcadTaskDialogs.DGNNoDesignModelsFound,
                            dyn_dict);

						td.Show(AcadApp.MainWindow.Handle);

                        // The bare throw rethrows the caught exception, which for an empty file is
                        // the InvalidInput created above.
                        if (bThrowException)
                        {
                            throw;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        // For other types the message resource is chosen by display name, as
                        // ERR_NOVALID<name>ITEMS, and formatted with the path.
                        msg = string.Format(
                            LocalResources.GetString(
                                string.Format("ERR_NOVALID{0}ITEMS", 
                                    desc.DisplayName)),
                            path);
                    }
                }
                
                else if (ex.ErrorStatus == ErrorStatus.FileNotFound)
                {
					// Each remaining known status maps to its own fixed resource message; only the
					// file-not-found text includes the path.
					msg = string.Format(LocalResources.GetString("ERR_FILENOTFOUND"), path);
				}

				else if (ex.ErrorStatus == ErrorStatus.InvalidFilePerms)
				{
					msg = LocalResources.GetString("ERR__DGNVERSION");
				}

				else if (ex.ErrorStatus == ErrorStatus.FileAccessErr)
				{
					msg = LocalResources.GetString("ERR_FILEACCESS");
				}

				else if ((int)ex.ErrorStatus == 506)
				{
					msg = LocalResources.GetString("ERR_MISSINGDGNIO");
				}

                else
                {
                    // Any other error status ends here. DGN with message boxes on gets the
                    // invalid-file task dialog, and every other case gets a generic cannot-open
                    // message naming the underlay type.
                    string upperDescName = desc.DisplayName.ToUpper();
                    if (bDisplayMessageBox && upperDescName.Equals("DGN"))
                    {
                        TaskDialog td = TaskDialog.CreateFromFile(
							AcadTaskDialogs.Source(),
                            AcadTaskDialogs.DGNInvalidDGNFile,
                            null);

						td.Show(AcadApp.MainWindow.Handle);

                        if (bThrowException)
                        {
                            throw;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        msg = string.Format(
                            LocalResources.GetString("ERR_CANTOPENUNDERLAY"),
                            desc.DisplayName);
                    }
                }
                    
                // With bDisplayMessageBox false the message goes to the active editor's command
                // line, followed by a newline.
                if (bDisplayMessageBox)
                {
                    MessageBox.Show(
                        null,
                        msg,
                        string.Format(LocalResources.GetString("IDS_ATTACHDIALOGTITLE"), 
                            desc.DisplayName),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                else
                {
					AcadApp.DocumentManager.MdiActiveDocument.Editor.WriteMessage(msg + "\n");
                }

                // After reporting, the same two outcomes as in the DGN branches apply: rethrow or
                // return null.
                if (bThrowException)
                {
                    throw;
                }
                else
                {
                    return null;
                }
            }
        }

		/// <summary>
		/// Binds the list box to the items of the selected file, using m_sheets when they were
		/// already read. When reading fails, it removes that file's definition from the drawing and
		/// either closes the dialog or falls back to another entry.
		/// </summary>
		private void UpdateSheets()
		{
			string filePath;

			try
			{
				// Ensure combo box & data have been populated
				if (comboBoxName.SelectedItem != null)
				{
					// FullPath comes from the UnderlayFileInfo behind the selection, regardless of
					// which path type is showing.
					filePath = ((UnderlayFileInfo)comboBoxName.SelectedItem).FullPath;
                                        
					if (filePath != null)
					{
						// Clear out previous items
						for (int intItem = 0; intItem < ListBox.Items.Count; intItem++)
						{
							((UnderlayItem)ListBox.Items[intItem]).Dispose();
						}
                        
						// Setup updated list box
                        ListBox.DisplayMember = "Name";
						// With m_sheets null the file is read with bThrowException and
						// bDisplayMessageBox both true, so a failure is reported to the user and
						// lands in the catch below.
						if (m_sheets == null)
						{
							ListBox.DataSource = GetSheets(filePath, m_host,
								m_underlayFileDesc, true, true);
						}
						else
						{
							ListBox.DataSource = m_sheets;
						}

                        ListBox.Refresh();
                    }
                }
            }

            catch (Exception)
            {
                // Only the Autodesk runtime exception alias is caught, which is what GetSheets
                // rethrows; the dictionary is opened for write so the failed entry can be removed.
                Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
                Transaction tr = db.TransactionManager.TopTransaction;
                DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);

                DBDictionary udDict = null;

                string dictKey = UnderlayDefinition.GetDictionaryKey(m_underlayDefType);
                // The type dictionary may not exist yet, so it is checked here, unlike in the
                // other lookups.
                if (nod.Contains(dictKey))
                {
                    udDict = (DBDictionary)tr.GetObject(nod.GetAt(dictKey),
                        OpenMode.ForWrite);

                    string key = ((UnderlayFileInfo)comboBoxName.SelectedItem).Key;

                    udDict.Remove(key);
                }
                // Clearing m_sheets makes the next selection change read its file from disk.
                m_sheets = null;

                // With one entry or none left nothing else can be chosen, so the dialog is closed.
                if (comboBoxName.Items.Count <= 1)
                {
                    Close();
                }
                else
                {
                    // Passing null drops the incoming file's entry from the combo without adding a
                    // new one; selecting index 0 then loads the first remaining entry.
                    ReplaceCurrentUnderlayWith(null);
                    comboBoxName.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Generate a unique key for the underlay definition
        /// </summary>
        /// <param name="file"></param>
        /// <param name="undInfos"></param>
        /// <returns></returns>
        private string GetUniqueKey(string file, ArrayList undInfos)
        {
            // Returns a dictionary key for file that is not yet in undInfos, or null if the user
            // cancels the key dialog. Containment is decided by UnderlayFileInfo equality on
            // instances built from the file and the candidate key.
            bool done = false;

            // The base key is the file name without extension, with the sheet-key separator
            // removed (btn_ok_Click later adds it back before the sheet name) and then passed
            // through RepairSymbolName.
            string s = Path.GetFileNameWithoutExtension(file);
            s = s.Replace(LocalResources.GetString("IDS_SHEETKEYSEPARATOR"), "");
            s = SymbolUtilityServices.RepairSymbolName(s, false);
            // The loop ends only by returning; each candidate the user types is checked again in
            // the next pass.
            while (!done)
            {
                // see if we already have this one
                UnderlayFileInfo uinfo = new UnderlayFileInfo(file, s);
                if (!undInfos.Contains(uinfo))
                {
                    return s;
                }

                // Starting from "_0" means the first suggestion tried is "_1": "plan" becomes
                // "plan_0", and the first pass strips that and yields "plan_1", so "plan_0" itself
                // is never checked.
                int n = 0;
                s = s + "_" + n;
                
                // if it is there, change the number
                do
                {
                    n++;       
                    // Each pass strips the previous "_<n-1>" suffix, an underscore and the digits
                    // of n-1, before appending the new one: "plan_9" gives "plan", then "plan_10".
                    s = s.Substring(0, s.Length - (1 + (n - 1).ToString().Length));
                    s = s + "_" + n;
                    uinfo = new UnderlayFileInfo(file, s);
                } while (undInfos.Contains(uinfo));

                // then show the A/R dialog for the user to choose a different key
                using (AttachNewKeyDialog dlg = new AttachNewKeyDialog(s, file,
                    m_underlayFileDesc.DisplayName))
                {
                    // Cancel aborts with null. OK replaces the suggestion with the user's key,
                    // which the next pass checks again. Any other result keeps the numbered
                    // suggestion, which the next pass returns since it is free.
                    DialogResult ret = AcadApp.ShowModalDialog(this, dlg);
                    if (ret == DialogResult.Cancel)
                    {
                        return null;
                    }
                    if (ret == DialogResult.OK)
                    {
                        s = dlg.Key;
                    }
                }
            }
            return null; // should not reach this point
        }

        /// <summary>
        /// Swaps the combo entry for the incoming file with replace, or simply drops it when
        /// replace is null. For a non-null replace with a key, it stores a new loaded definition in
        /// the drawing and removes the definition under the previous incoming key.
        /// </summary>
        private void ReplaceCurrentUnderlayWith(string replace)
        {
            // The previous file and key are saved before IncomingFile is overwritten, because they
            // identify which entry to drop.
            string oldFile = IncomingFile;
            string oldKey = m_IncomingKey;
            IncomingFile = replace;
            
            // move to Browse
            ArrayList list = new ArrayList();
            UnderlayFileInfo fileInfo = null;
            // An entry is dropped only if both its path and key match the previous incoming entry,
            // so other definitions of the same file stay listed.
            foreach (UnderlayFileInfo uinfo in comboBoxName.Items)
            {
                if (uinfo.FullPath != oldFile || uinfo.Key != oldKey)
                {
                    list.Add(uinfo);
                }
            }

            // The unique key is computed against the list without the old entry, so the old
            // entry's key may be picked again.
            if (IncomingFile != null)
            {
                fileInfo = new UnderlayFileInfo(IncomingFile, 
                    GetUniqueKey(IncomingFile, list));
                fileInfo.IncomingPath = IncomingFile;

                // A null key means the user cancelled the key prompt; then nothing is written to
                // the drawing and the old incoming entry stays out of the list.
                if (fileInfo.Key != null)
                {
                    Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
                    Transaction tr = db.TransactionManager.TopTransaction;
                    DBDictionary nod = (DBDictionary) tr.GetObject(
                        db.NamedObjectsDictionaryId, OpenMode.ForWrite);

                    // When we link something in as new, we are going to force
                    // it to be brand new
                    UnderlayDefinition def = (UnderlayDefinition)
                        Activator.CreateInstance(m_underlayDefType);

                    // A new definition instance is created rather than reusing an existing one for
                    // the same file.
                    def.SourceFileName = IncomingFile;

                    string dictKey = UnderlayDefinition.GetDictionaryKey(m_underlayDefType);
                    DBDictionary udDict;

                    // Add dictionary entry for definition type if needed
                    if (!nod.Contains(dictKey))
                    {
                        // The type dictionary is created and added to the named objects dictionary
                        // the first time a definition of this type is stored.
                        using (udDict = new DBDictionary())
                        {
                            nod.SetAt(dictKey, udDict);
                            tr.AddNewlyCreatedDBObject(udDict, true);
                        }
                    }

                    udDict = (DBDictionary) tr.GetObject(nod.GetAt(dictKey),
                        OpenMode.ForWrite);

                    // The definition is stored under its key before Load and before it is
                    // registered with the transaction.
                    udDict.SetAt(fileInfo.Key, def);

                    def.Load(null);

                    // The old definition is removed only when its key differs; with an equal key,
                    // SetAt above has already put the new definition under that key.
                    if (oldKey != null && oldKey != fileInfo.Key)
                    {
                        udDict.Remove(oldKey);
                    }

                    tr.AddNewlyCreatedDBObject(def, true);

                    // The new entry goes first, so index 0 selects it and its sheets load through
                    // the selection handler.
                    list.Insert(0, fileInfo);

                    m_IncomingKey = fileInfo.Key;
                }
            }

            // Rebinding and selecting index 0 raise comboBoxName_SelectedIndexChanged, which
            // consumes m_bAlreadyCalledGetFile and binds or reads the sheets.
            comboBoxName.DataSource = list;
            comboBoxName.SelectedIndex = 0;

            // this call is to update the file when we do anything remotely intrusive
            updatePathToType();
        }

        /// <summary>
        /// Lets the user pick another file of this underlay type; the prompt repeats until a
        /// readable file is chosen or the prompt is cancelled, and a success replaces the current
        /// incoming entry.
        /// </summary>
        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            PromptOpenFileOptions open = 
                new PromptOpenFileOptions("");
            open.DialogName = m_underlayFileDesc.DisplayName + "openDialog";
            open.DialogCaption = string.Format(LocalResources.GetString("ID_OPENFILEDIA_TITLE"),
                m_underlayFileDesc.DisplayName);
            open.Filter = m_underlayFileDesc.FileFilter;

            // Always use the dialog
            short oldFiledia = (short)AcadApp.GetSystemVariable("FILEDIA");
            // FILEDIA is forced to 1 so the prompt opens a file dialog instead of a command-line
            // prompt; the previous value is put back at the end of the method.
            AcadApp.SetSystemVariable("FILEDIA", (short) 1);

            PromptFileNameResult pfnr = null;
            UnderlayItem[] sheets = null;
            // GetSheets runs without rethrowing and with message boxes, so an unreadable or empty
            // file shows its error and returns null, and the prompt opens again.
            while (sheets == null)
            {
                pfnr = AcadApp.DocumentManager.MdiActiveDocument.Editor.GetFileNameForOpen(open);

                // Any status other than OK, such as a cancel, ends the loop with sheets still
                // null, and the dialog stays as it was.
                if(pfnr.Status != PromptStatus.OK)
                    break;
            
                sheets = GetSheets(pfnr.StringResult, m_host,
                    m_underlayFileDesc, false, true);

                // This stops the SelectedIndexChanged raised by ReplaceCurrentUnderlayWith from
                // loading the file a second time; a file that could not be read leaves none.
                m_bAlreadyCalledGetFile = sheets != null;
            }
            // m_sheets is stored before ReplaceCurrentUnderlayWith so the selection handler,
            // guided by the flag set above, binds these items instead of reopening the file.
            if (sheets != null)
            {
                m_sheets = sheets;
                ReplaceCurrentUnderlayWith(pfnr.StringResult);
            }

            AcadApp.SetSystemVariable("FILEDIA", oldFiledia);
        }

		/// <summary>
		/// Builds the name list from definitions already in the drawing, adds a provisional
		/// definition for IncomingFile when a key and sheets are available, selects it, and
		/// normalizes the text boxes. The top transaction of the active document must be open.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
            // Suppresses the relative-path warning in updatePathToType while the combos are filled
            // below.
            m_bDisplayMessages = false;
            ArrayList list = new ArrayList();
            UnderlayFileInfo fileInfo = null;

            Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            Transaction tr = db.TransactionManager.TopTransaction;
            DBDictionary nod = (DBDictionary) tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);

            DBDictionary udDict = null;

            string dictKey = UnderlayDefinition.GetDictionaryKey(m_underlayDefType);
            // Without a type dictionary there are no existing definitions, and the list starts
            // empty.
            if (nod.Contains(dictKey))
            {
                udDict = (DBDictionary)tr.GetObject(nod.GetAt(dictKey),
                    OpenMode.ForWrite);
                foreach (DBDictionaryEntry de in udDict)
                {
                    System.Collections.DictionaryEntry kvp = (System.Collections.DictionaryEntry) de;
                    UnderlayDefinition def = (UnderlayDefinition)tr.GetObject(
                        (ObjectId)kvp.Value,
                        OpenMode.ForRead);

                    // IsAssignableFrom also accepts subclasses of the definition type stored in
                    // this dictionary.
                    if (m_underlayDefType.IsAssignableFrom(def.GetType()))
                    {
                        // Only loaded definitions are offered in the combo, because the entry is
                        // built from ActiveFileName.
                        if (def.Loaded)
                        {
                            fileInfo = new UnderlayFileInfo(def.ActiveFileName, (string)kvp.Key);
                            list.Add(fileInfo);
                        }

						// Every key of this type is recorded, loaded or not, so
						// DgnItemChangeHelper can tell a sheet that was already attached before
						// the dialog opened.
						m_existingUnderlayDefs.Add((string)kvp.Key);
                    }
                }
            }

            // Uniqueness is checked only against the loaded definitions in list; a null key means
            // the user cancelled the key dialog.
            fileInfo = new UnderlayFileInfo(IncomingFile, GetUniqueKey(IncomingFile, list));
            fileInfo.IncomingPath = IncomingFile;
            // The provisional definition is created only when the caller also supplied sheets;
            // otherwise the incoming file is not added to the list.
            if (fileInfo.Key != null && m_sheets != null)
            {
                // When we link something in as new, we are going to force
                // it to be brand new
                UnderlayDefinition def = (UnderlayDefinition)
                    Activator.CreateInstance(m_underlayDefType);

                def.SourceFileName = IncomingFile;

                if (!nod.Contains(dictKey))
                {
                    using (udDict = new DBDictionary() )
                    {
                        nod.SetAt(dictKey, udDict);

                        tr.AddNewlyCreatedDBObject(udDict, true);
                    }
                }

                udDict = (DBDictionary)tr.GetObject(nod.GetAt(dictKey),
                    OpenMode.ForWrite);

                udDict.SetAt(fileInfo.Key, def);

                // The definition is loaded before it is registered with the transaction, in the
                // same order as in ReplaceCurrentUnderlayWith.
                def.Load(null);

                tr.AddNewlyCreatedDBObject(def, true);

                list.Insert(0, fileInfo);
            }

            // The path type is set while the name combo is still unbound, so its change handler
            // finds no selected definition to update.
            comboBoxPathType.SelectedIndex = 0;
            comboBoxName.DisplayMember = "Key";
            // This is set before DataSource and SelectedIndex, because those raise
            // SelectedIndexChanged. The handler then uses m_sheets instead of reopening the file,
            // when they are the first entry's: the incoming file's.
            m_bAlreadyCalledGetFile = fileInfo.Key != null && m_sheets != null;
            comboBoxName.DataSource = list;
            comboBoxName.SelectedIndex = 0;
			// Each text box is passed through textBox_Leave once, so the designer defaults are
			// reformatted with the drawing's current unit settings.
			textBox_Leave(textBoxRotation, new EventArgs());
			textBox_Leave(textBoxScale, new EventArgs());
			textBox_Leave(textBoxXpos, new EventArgs());
			textBox_Leave(textBoxYpos, new EventArgs());
			textBox_Leave(textBoxZpos, new EventArgs());
			// Warnings are allowed again only once all setup events have run.
			m_bDisplayMessages = true;
			// Stored last; btn_ok_Click compares the chosen key with it to tell the provisional
			// definition from an existing one.
			m_IncomingKey = fileInfo.Key;
			base.OnLoad(e);
        }

        /// <summary>
        /// Re-points a definition at newPath, keeping its current active file and item, and does
        /// nothing when either argument is null.
        /// </summary>
        private static void updatePath(UnderlayDefinition underlayDef, string newPath)
        {
            if (underlayDef == null || newPath == null)
            {
                return;
            }

            bool bDidUpgrade = false;
            // The definition may arrive open for read, as GetSelectedUnderlay returns it, so it is
            // upgraded for the change and put back to read afterwards.
            if (!underlayDef.IsWriteEnabled)
            {
                underlayDef.UpgradeOpen();
                bDidUpgrade = true;
            }
            UnderlayItem uitem = underlayDef.UnderlayItem;
            string fullpath = underlayDef.ActiveFileName;
            // The stored path changes, while ActiveFileName and the current UnderlayItem are
            // passed back in unchanged.
            underlayDef.SetUnderlayItem(newPath, fullpath, uitem);
            if (bDidUpgrade)
            {
                underlayDef.DowngradeOpen();
            }
        }

        /// <summary>
        /// Returns the definition behind the selected combo entry, opened for read, or null when
        /// nothing is selected, the type dictionary is missing or the key is not in it.
        /// </summary>
        private UnderlayDefinition GetSelectedUnderlay()
        {
            UnderlayFileInfo undInfo = comboBoxName.SelectedItem as
                    UnderlayFileInfo;
            if (undInfo == null)
            {
                return null;
            }

            Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
            Transaction tr = db.TransactionManager.TopTransaction;

            DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

            ObjectId defId;
            string dictKey = UnderlayDefinition.GetDictionaryKey(m_underlayDefType);

            if (!nod.Contains(dictKey))
            {
                return null;
            }
            
            DBDictionary udDict = (DBDictionary)tr.GetObject(nod.GetAt(dictKey),
                OpenMode.ForRead);

            // undInfo was already checked above, so only the key lookup decides the result.
            if (undInfo != null && udDict.Contains(undInfo.Key))
            {
                defId = udDict.GetAt(undInfo.Key);
                UnderlayDefinition ud = (UnderlayDefinition)tr.GetObject(defId, OpenMode.ForRead);
                return ud;
            }

            return null;
        }

        /// <summary>
        /// Based on the path type selected in the dialog box
        /// update the saved file path
        /// </summary>
        private void updatePathToType()
        {
            // Applies the selected path type: it switches the combo's ValueMember so SelectedValue
            // yields the matching path form, writes that path into the selected definition, and
            // refreshes the labels.
            UnderlayDefinition def = GetSelectedUnderlay();
            UnderlayFileInfo fileInfo = comboBoxName.SelectedItem as
                UnderlayFileInfo;
            string newPath = null;

            switch (comboBoxPathType.SelectedIndex)
            {
                // Index 0 stores the full path, preferring the path the file was brought in with
                // over the definition's active file name.
                case 0:
                    comboBoxName.ValueMember = "FullPath";

                    if (fileInfo != null && def != null)
                    {
                        if (fileInfo.IncomingPath != null)
                        {
                            newPath = fileInfo.IncomingPath;
                        }
                        else
                        {
                            newPath = def.ActiveFileName;
                        }
                    }
                    break;

                case 1:
                    // Index 1 stores a relative path, and only when DWGTITLED is 1; an untitled
                    // drawing has no folder to be relative to.
                    if ((short)AcadApp.GetSystemVariable("DWGTITLED") == 1)
                    {
                        comboBoxName.ValueMember = "RelPath";
                        // A null RelPath means no relative path could be formed for this entry.
                        // The warning is shown only once OnLoad has finished, and the path type
                        // falls back to full.
                        if (comboBoxName.SelectedValue == null)
                        {
                            if (m_bDisplayMessages)
                            {
                                MessageBox.Show(
                                    null,
                                    LocalResources.GetString("ERR_RELPATH"),
                                    string.Format(LocalResources.GetString("IDS_ATTACHDIALOGTITLE"), 
                                        m_underlayFileDesc.DisplayName),
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                            }
                            // Setting SelectedIndex raises the change handler, which runs this
                            // method again for index 0 before this call continues with newPath
                            // still null.
                            comboBoxPathType.SelectedIndex = 0;
                        }
                        else if (fileInfo != null)
                        {
                            newPath = fileInfo.RelPath;
                        }
                    }
                    else
                    {
                        // if path type isn't full or no path then we need
                        // save drawing before using relative path                        
                        if (comboBoxName.ValueMember == "NoPath")
                        {
                            // In an untitled drawing the fallback depends on the current
                            // ValueMember: from no path it moves to full path, from anything else
                            // to no path. This warning is not gated by m_bDisplayMessages.
                            MessageBox.Show(
                                null,
                                string.Format(LocalResources.GetString("ERR_DRAWINGNOTSAVE_FULLPATH"),
                                    m_underlayFileDesc.DisplayName),
                                string.Format(LocalResources.GetString("IDS_ATTACHDIALOGTITLE"),
                                    m_underlayFileDesc.DisplayName),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            comboBoxPathType.SelectedIndex = 0;
                        }
                        else
                        {
                            MessageBox.Show(
                                null,
                                string.Format(LocalResources.GetString("ERR_DRAWINGNOTSAVE_NOPATH"),
                                    m_underlayFileDesc.DisplayName),
                                string.Format(LocalResources.GetString("IDS_ATTACHDIALOGTITLE"),
                                    m_underlayFileDesc.DisplayName),
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            comboBoxPathType.SelectedIndex = 2;
                        }
                    }
                    break;

                // Index 2 stores only the entry's NoPath form.
                case 2:
                    comboBoxName.ValueMember = "NoPath";

                    if (fileInfo != null)
                    {
                        newPath = fileInfo.NoPath;
                    }
                    break;
            }
            
            // No definition is changed when the branch produced no path or no definition is
            // selected, as happens during setup.
            if (newPath != null && def != null)
            {
                updatePath(def, newPath);
            }

            comboBoxName.Refresh();

            // Relabelling runs last, after ValueMember has changed, so the saved-path label shows
            // the new form.
            UpdateLabels();
        }

        /// <summary>
        /// Every path-type change, including those made in code, is pushed into the selected
        /// definition.
        /// </summary>
        private void comboBoxPathType_SelectedIndexChanged(object sender,
            EventArgs e)
        {
            updatePathToType();
        }

		/// <summary>
		/// Opens the dialog's main help topic set in the constructor.
		/// </summary>
		private void btn_help_Click(object sender, EventArgs e)
		{
			m_helpProvider.InvokeHelp();
		}

        ////////////////////////////////////////////////////////////////////
        //
        /// <summary>
        /// It enables and disables text boxes.
        /// Also, sets background color of groupbox, checkbox, and labels 
        /// to correct color so they follow a pattern.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBox_CheckedChanged(object sender, EventArgs e)
        {
            // Controls are matched by Name, so the three checkboxes must keep distinct names.
            CheckBox checkBox = ((CheckBox)sender);

            if (checkBox.Name == checkBoxSpecifyInsertionPt.Name)
            {
                // Each event flips both ReadOnly and Enabled of the group's text boxes rather than
                // setting them from Checked, so their state depends on the designer's starting
                // values and on one event per change.
                textBoxXpos.ReadOnly = !textBoxXpos.ReadOnly;
                textBoxYpos.ReadOnly = !textBoxYpos.ReadOnly;
                textBoxZpos.ReadOnly = !textBoxZpos.ReadOnly;

                textBoxXpos.Enabled = !textBoxXpos.Enabled;
                textBoxYpos.Enabled = !textBoxYpos.Enabled;
                textBoxZpos.Enabled = !textBoxZpos.Enabled;
            }
            else if (checkBox.Name == checkBoxSpecifyRotation.Name)
            {
                textBoxRotation.ReadOnly = !textBoxRotation.ReadOnly;
                textBoxRotation.Enabled = !textBoxRotation.Enabled;
            }
            else if (checkBox.Name == checkBoxSpecifyScale.Name)
            {
                textBoxScale.ReadOnly = !textBoxScale.ReadOnly;
                textBoxScale.Enabled = !textBoxScale.Enabled;                
            }
        }
        //
        ////////////////////////////////////////////////////////////////////

        //
        // PROPERTIES
        //

        public UnderlayAttachDlgSettings Settings
        {
            // Returns a fresh snapshot of the three checks and the path-type index, in the form
            // SetInitialState accepts back.
            get
            {
                return new UnderlayAttachDlgSettings(checkBoxSpecifyScale.Checked,
                    checkBoxSpecifyInsertionPt.Checked,
                    checkBoxSpecifyRotation.Checked,
                    comboBoxPathType.SelectedIndex);
            }
        }

        /// <summary>
        /// Collects the values the caller uses to insert the underlay, and is meant to be read
        /// after OK. It needs a selected name and list item, and a text box that does not parse
        /// makes Converter throw here.
        /// </summary>
        public UnderlayAttachDlgParameters Result
        {
            get
            {
                // INSERTION POINT
                Point3d position = new Point3d(
                    Converter.StringToDistance(textBoxXpos.Text),
                    Converter.StringToDistance(textBoxYpos.Text),
                    Converter.StringToDistance(textBoxZpos.Text));

                // SCALE
                Scale3d scaleFactors = new Scale3d(
                    Converter.StringToDistance(textBoxScale.Text));

                // ANGLE
                double rotationAngle = Converter.StringToAngle(textBoxRotation.Text);

                // NAME
                string pathName = (string)comboBoxName.SelectedValue;

                // SELECTED SHEET
                string strKey = ((UnderlayFileInfo)comboBoxName.SelectedItem).Key;

                // SELECTED UNIT CONVERSION
                UnitsValue itemUnit = ((UnderlayItem)ListBox.SelectedItem).Units;
                
                // For DGN the units choice is also written into the selected item, so the item
                // carries the same setting as the returned parameters.
                bool bUseMasterUnits = MasterUnitsBtn.Checked;

				if (m_underlayDefType == typeof(DgnDefinition))
				{
					((DgnUnderlayItem)ListBox.SelectedItem).UseMasterUnits = bUseMasterUnits;
				}

				Extents2d itemExtents = ((UnderlayItem)ListBox.SelectedItem).Extents;

                // The key passed on is the one btn_ok_Click wrote back into the selected entry, so
                // it names the definition that was renamed, reused or cloned.
                return new UnderlayAttachDlgParameters(checkBoxSpecifyInsertionPt.Checked,
                    checkBoxSpecifyScale.Checked, checkBoxSpecifyRotation.Checked,
                    bUseMasterUnits,
                    position, scaleFactors, rotationAngle, pathName, strKey, 
                    itemUnit, itemExtents);
            }
        }

        /// <summary>
		/// Event callback when a text box loses focus
        ///  - tries to convert the string
        ///  - if the conversion fails then revert back to default string
        ///  - if conversion is clean - then switch result back to string
        /// </summary>
        private void textBox_Leave(object sender, EventArgs e)
        {
            // Normalizes a text box when it loses focus, and on a parse failure restores the
            // designer default and keeps the focus there.
            TextBox textBox = ((TextBox)sender);

			try
			{
				if (textBox == textBoxRotation)
				{
					double angle = Converter.StringToAngle(textBox.Text);
					textBox.Text = Converter.AngleToString(angle);
				}
				else
				{
					double dist = Converter.StringToDistance(textBox.Text);
					
					// Scale is clamped at zero but not above: "-2" parses to -2.0, becomes 0.0,
					// and is shown as a decimal number.
					if (textBox == textBoxScale)
					{
						// DGN will take GUI values of zero, so allow them...
						if (dist < 0.0)
						{
							dist = 0.0;
						}

						// Scale is always shown in decimal format, while positions use the
						// drawing's default distance format.
						textBox.Text = Converter.DistanceToString(dist, DistanceUnitFormat.Decimal, -1);
					}
					else
					{
						textBox.Text = Converter.DistanceToString(dist);
					}
				}
			}
			catch(Exception)
			{
				// The default values are read from the dialog's own designer resources, so they
				// match what InitializeComponent loaded.
				ResourceManager resources = new ResourceManager(typeof(AttachUnderlayDialog));
				string strMsg = "";
				string strText = "";

				if (textBox == textBoxRotation)
				{
					strText = resources.GetString("textBoxRotation.Text");
					strMsg = LocalResources.GetString("ERR_INVALIDROTATION");
				}
				else if (textBox == textBoxScale)
				{
					strText = resources.GetString("textBoxScale.Text");
					strMsg = LocalResources.GetString("ERR_INVALIDSCALE");
				}
				else if (textBox == textBoxXpos || textBox == textBoxYpos || textBox == textBoxZpos)
				{
					// All three coordinate boxes fall back to the X box's default text.
					strText = resources.GetString("textBoxXpos.Text");
					strMsg = LocalResources.GetString("ERR_INVALIDINSERTION");
				}

                MessageBox.Show(this,
                                strMsg,
                                HostApplicationServices.Current.Product,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
				
				// Restoring the default text and refocusing keeps a value that does not parse out
				// of the box, so later reads through Result can parse it.
				textBox.Text = strText;
				textBox.Focus();
			}
		}

		/// <summary>
		/// Refreshes the labels and the item list for the newly selected file; whether the file is
		/// read again depends on m_bAlreadyCalledGetFile.
		/// </summary>
		private void comboBoxName_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Labels are updated first, from the new selection, before the list is rebound.
			UpdateLabels();

			// Clear out previous items
			for (int intItem = 0; intItem < ListBox.Items.Count; intItem++)
            {
				((UnderlayItem)ListBox.Items[intItem]).Dispose();
            }

			// if you're calling get file (basically restting the file) make sure Sheets are null
			if (!m_bAlreadyCalledGetFile)
			{
				// Without the flag, cached items may belong to another file, so they are cleared
				// and UpdateSheets reads the selected file from disk.
				m_sheets = null;
				UpdateSheets();
			}
			else
			{
				// The flag applies to a single selection change and is cleared on use.
				m_bAlreadyCalledGetFile = false;  // Set this back to false so we reset for the next time through

				ListBox.DisplayMember = "Name";
				ListBox.DataSource = m_sheets;
			}
		}

		/// <summary>
		/// Event callback when ok button is pressed
		/// 
		/// Determines if the user has changed the name of the underlay; if so
		/// the underlayDefinition is renamed according to the following
		/// guidelines:
		/// 
		/// * If new key is different and conflicts with an existing underlay 
		///   definition, it is deleted.
		///   
		/// * If new key is different and we originally loaded in "New", then
		///   the loaded key must match our original "New" so we will rename it
		///   to prevent the {oldkey}_New collision that we're seeing in the
		///   log.
		/// 
		/// * Otherwise we clone the definition and giving it a new key.
		/// </summary>
		private void btn_ok_Click(object sender, EventArgs e)
		{
			// Runs before the dialog closes with OK, and settles which definition the insert will
			// use. The type dictionary must exist, since GetAt is not guarded here.
			Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
			Transaction tr = db.TransactionManager.TopTransaction;
			DBDictionary nod = (DBDictionary) tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);

			UnderlayFileInfo uinfo = (UnderlayFileInfo)comboBoxName.SelectedItem;

			string dictKey = UnderlayDefinition.GetDictionaryKey(m_underlayDefType);
			DBDictionary udDict = (DBDictionary) tr.GetObject(nod.GetAt(dictKey), OpenMode.ForWrite);

			// The selected list item supplies the sheet name added to the key, and is stored in
			// the definition that gets renamed or cloned.
			UnderlayItem desiredItem = (UnderlayItem) ListBox.SelectedItem;

			// First construct the new name
			string separator = LocalResources.GetString("IDS_SHEETKEYSEPARATOR");
			string currentKey = uinfo.Key;
			string newKey;
			// The key is cut at the first separator after position 0: with the separator written
			// as S, key "plan" and sheet "Model" give "plan" S "Model", and key "plan" S "Old"
			// gives the same.
			int i = currentKey.IndexOf(separator);
			if (i > 0)
			{
				newKey = currentKey.Substring(0, i) + separator + desiredItem.Name;
			}
			else
			{
				newKey = currentKey + separator + desiredItem.Name;
			}
			// RepairSymbolName makes the combined name usable as a key, so the same name comes out
			// of DgnItemChangeHelper for the same file and sheet.
			newKey = SymbolUtilityServices.RepairSymbolName(newKey, false);

			// Next see if we have a collision with the new name...
			// If we have a collision or if we renamed from New, then
			// delete the underlay
			if (udDict.Contains(newKey) || currentKey != m_IncomingKey)
			{
				// This removes the definition created under the incoming key in two cases: when
				// the target key already exists, or when the user picked a different file in the
				// combo. In both cases the provisional definition is no longer needed. There is
				// none when the key prompt was cancelled or no sheets were supplied.
				if (m_IncomingKey != null && udDict.Contains(m_IncomingKey))
					udDict.Remove(m_IncomingKey);
			}

			// Lastly, if we had a valid change...
			if (currentKey != newKey && !udDict.Contains(newKey))
			{
				// If we came from A/R...
				if (currentKey.Equals(m_IncomingKey))
				{
					// Keeping the provisional definition: it is renamed to the sheet key and
					// pointed at the chosen item, and its units were already set by
					// SetUnitsInCurrentDefAndItem.
					udDict.SetName(currentKey, newKey);
					ObjectId newdefID = udDict.GetAt(newKey);
					UnderlayDefinition newdef = (UnderlayDefinition)
						tr.GetObject(newdefID, OpenMode.ForWrite);
					newdef.SetUnderlayItem(newdef.SourceFileName, uinfo.FullPath,
						desiredItem);
				}
                else
				{
					// otherwise treat it like a regular attach w/ similar def
					ObjectId orgId = udDict.GetAt(currentKey);
					// For an existing definition, a new one is created from its source file and
					// the chosen item, so the original entry is left as it was.
					UnderlayDefinition orgSource = (UnderlayDefinition)
						tr.GetObject(orgId, OpenMode.ForRead);
					UnderlayDefinition def = (UnderlayDefinition)
						Activator.CreateInstance(m_underlayDefType);

					// The DGN units choice is copied onto the clone from the radio button.
					if (m_underlayDefType == typeof(DgnDefinition))
					{
						((DgnDefinition)def).UseMasterUnits = MasterUnitsBtn.Checked;
					}

					def.SourceFileName = orgSource.SourceFileName;
					def.SetUnderlayItem(orgSource.SourceFileName, uinfo.FullPath, 
						desiredItem);
					udDict.SetAt(newKey, def);
					tr.AddNewlyCreatedDBObject(def, true);
				}
			}

			// This is the insuarance for after OK.  If a user renames to the
			// same key, then we won't have any problems at insert 
			uinfo.Key = newKey;
		}

		/// <summary>
		/// KeyPreview is on, so F1 reaches this handler from any control in the dialog.
		/// </summary>
		private void AttachUnderlayDialog_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.F1)
			{
				m_helpProvider.InvokeHelp();
			}
		}


		/// <summary>
		/// Divide out the differences in the units to calculate the scale factor
		/// and update scale text box
		/// </summary>
		private void ListBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			// Recomputes the scale text for the chosen item as the factor from the item's units to
			// the drawing's INSUNITS, and shows the partial content notice when it applies. A
			// selected item is required.
			UnitsValue mUnit = AcadApp.DocumentManager.MdiActiveDocument.Database.Insunits;

			// For DGN the units radio group and the item's UseMasterUnits are updated first,
			// before the item's Units are read; MasterUnitsBtn_CheckedChanged uses the same order.
			if (m_underlayDefType == typeof(DgnDefinition))
			{
				// Update scale label, etc...
				DgnItemChangeHelper();
			}

			UnitsValue iUnit = ((UnderlayItem) ListBox.SelectedItem).Units;

			// We don't know the item's units unless we're told...
			if (iUnit == UnitsValue.Undefined)
			{
				// An item with undefined units is treated as already being in drawing units, which
				// gives a factor of 1.
				iUnit = mUnit;
			}

			// A drawing with undefined INSUNITS gets 1.0. Otherwise, for example, an item in
			// millimetres in a drawing in metres gives a factor of 0.001.
			double scale = (mUnit == UnitsValue.Undefined) ? 1.0 : 
				UnitsConverter.GetConversionFactor(iUnit, mUnit);
			
			textBoxScale.Text = Converter.DistanceToString(
				scale, DistanceUnitFormat.Decimal, -1);

			// Items that report partial content get a notice; any other item clears the text from
			// a previous selection.
			if (((UnderlayItem) ListBox.SelectedItem).UsingPartialContent)
			{
				contentMessage.Text = LocalResources.GetString("IDS_MIXEDCONTENT");
			}
			else
			{
				contentMessage.Text = "";
			}
		}

		/// <summary>
		/// This method determines what enabled/visible state should be used in
		/// the radio buttons, and also sets the content message if necessary.
		/// Given a selected underlay...
		/// If a preexising underlay def for this sheet exists, we turn
		///   off the radio buttons and load in the previous state.
		/// Otherwise we load in the previous state of the radio
		///   buttons from before.
		/// </summary>
		private void DgnItemChangeHelper()
		{
			// Decides whether the units choice can be edited: a sheet whose key was in the drawing
			// at load is locked to that definition's setting, otherwise the last user choice is
			// restored and written into the current item and definition.
			bool wasEnabled = ConversionUnitsGroup.Enabled;

			// If we're currently active, store the units for reenable
			if (wasEnabled)
			{
				// The choice is saved only while the group is enabled, so a locked sheet's forced
				// value never replaces the user's choice.
				m_bOldUseMasterUnits = MasterUnitsBtn.Checked;
			}

			string separator = LocalResources.GetString("IDS_SHEETKEYSEPARATOR");
			string incomingKey = null;
			if (comboBoxName.SelectedIndex >= 0)
			{
				// The key is built from the selected entry's file name, not from its combo key, so
				// it matches the names btn_ok_Click builds only when the key was not changed by
				// the user.
				incomingKey = ((UnderlayFileInfo)comboBoxName.SelectedItem).FullPath;
			}
			else
			{
				incomingKey = IncomingFile;
			}
			string s = Path.GetFileNameWithoutExtension(incomingKey);
			s = s.Replace(separator, "");
			s = SymbolUtilityServices.RepairSymbolName(s, false);
			UnderlayItem desiredItem = (UnderlayItem) ListBox.SelectedItem;

			// Unfortunately one cannot easily move code in SelectedIndexChanged
			// to btn_ok_Click, because we need the desiredItem so there's
			// a little bit of duplication there
			string strName;
			int i = s.IndexOf(separator);
			if (i > 0)
			{
				strName = s.Substring(0, i) + separator + desiredItem.Name;
			}
			else
			{
				strName = s + separator + desiredItem.Name;
			}
			// The same prefix-plus-sheet-name rule as in btn_ok_Click is applied here.
			strName = SymbolUtilityServices.RepairSymbolName(strName, false);

			// m_existingUnderlayDefs holds only keys present at load, so definitions created by
			// this dialog never lock the units.
			foreach (string key in m_existingUnderlayDefs)
			{
				if (key == strName)
				{
					Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
					Transaction tr = db.TransactionManager.TopTransaction;
					DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

					string dictKey = UnderlayDefinition.GetDictionaryKey(m_underlayDefType);
					DBDictionary udDict = (DBDictionary)tr.GetObject(nod.GetAt(dictKey),
						OpenMode.ForRead);
					
					if (udDict.Contains(strName))
					{
						ObjectId defId = udDict.GetAt(strName);
						DgnDefinition ud = (DgnDefinition)tr.GetObject(defId, OpenMode.ForRead);

						// If we do have a DGN def attached to the sheet,
						// we want to disable the checkboxes, so cache
						// our results here...
						bool bUseMasterUnits = ud.UseMasterUnits;
						((DgnUnderlayItem)desiredItem).UseMasterUnits = bUseMasterUnits;

						// The group is disabled before the radio buttons change, so
						// MasterUnitsBtn_CheckedChanged returns without writing these values back.
						ConversionUnitsGroup.Enabled = false;
						MasterUnitsBtn.Checked = bUseMasterUnits;
						SubUnitsBtn.Checked = !bUseMasterUnits;
					}

					// A key match ends the method even when the definition is gone from the
					// dictionary; then the group keeps its previous state.
					return;
				}
			}

			// Otherwise reset radio buttons
			if (!wasEnabled)
			{
				// Set the correct units in the checkboxes
				// (this can only change if the user changed pathtype)
				MasterUnitsBtn.Checked = m_bOldUseMasterUnits;
				// The group is still disabled while these are set, so the CheckedChanged handler
				// does nothing; the write-back happens once the group is enabled below.
				SubUnitsBtn.Checked = !m_bOldUseMasterUnits;
			}
			
			// Enabling comes before the explicit call, so the restored choice reaches the item and
			// the definition once.
			ConversionUnitsGroup.Enabled = true;
			// The item and the selected definition are updated even when the radio buttons did not
			// change, keeping them in step with what is shown.
			SetUnitsInCurrentDefAndItem();
		}

		/// <summary>
		/// Set UnderlayDgnItem & UnderlayDgnDefinition to internally match GUI
		/// </summary>
		private void SetUnitsInCurrentDefAndItem()
		{
			((DgnUnderlayItem)ListBox.SelectedItem).UseMasterUnits = 
				MasterUnitsBtn.Checked;

			// The definition is looked up by the combo entry's key, so the provisional or selected
			// definition gets the same units as the list item.
			string key = ((UnderlayFileInfo)comboBoxName.SelectedItem).Key;

			Database db = AcadApp.DocumentManager.MdiActiveDocument.Database;
			Transaction tr = db.TransactionManager.TopTransaction;

			DBDictionary nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

			ObjectId defId;
			string dictKey = UnderlayDefinition.GetDictionaryKey(m_underlayDefType);
			// The dictionary is opened without a Contains check, so it must already exist, as it
			// does once any definition of the type was added.
			DBDictionary udDict = (DBDictionary)tr.GetObject(nod.GetAt(dictKey),
				OpenMode.ForRead);

			if (udDict.Contains(key))
			{
				defId = udDict.GetAt(key);
				DgnDefinition ud = (DgnDefinition)tr.GetObject(defId, OpenMode.ForWrite);

				if (ud != null)
				{
					// Nothing is written when the key has no definition; only the list item then
					// carries the choice.
					ud.UseMasterUnits = MasterUnitsBtn.Checked;
				}
			}
		}

        /// <summary>
        /// Writes the new units choice into the item and definition and refreshes the scale; it
        /// acts only while the radio group is enabled, which DgnItemChangeHelper uses to silence it
        /// while it sets the buttons.
        /// </summary>
        private void MasterUnitsBtn_CheckedChanged(object sender, EventArgs e)
        {
            // Prevent us from updating the preview before it is ready.
            if (ConversionUnitsGroup.Enabled)
            {
                SetUnitsInCurrentDefAndItem();

                // Update the preview
                UnitsValue mUnit = AcadApp.DocumentManager.MdiActiveDocument.Database.Insunits;

                // Unlike ListBox_SelectedIndexChanged, an undefined drawing unit leaves the scale
                // text as it is rather than resetting it to 1.
                if (mUnit != UnitsValue.Undefined)
                {
                    UnitsValue iUnit = ((UnderlayItem)ListBox.SelectedItem).Units;
                    if (iUnit == UnitsValue.Undefined)
                    {
                        iUnit = mUnit;
                    }

                    // The factor is computed after SetUnitsInCurrentDefAndItem so the item's Units
                    // are read with the new setting applied.
                    double scale = UnitsConverter.GetConversionFactor(iUnit, mUnit);
                    textBoxScale.Text = Converter.DistanceToString(
                                                        scale,
                                                        DistanceUnitFormat.Decimal,
                                                        -1);
                }
            }
        }
	}
}
