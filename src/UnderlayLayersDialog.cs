/*
 * A Windows Forms dialog that lists the layers of one DGN or DWF underlay, with a checkbox on each
 * to turn it on or off. The caller constructs it with the file type, then calls Initialize.
 * Initialize opens the underlay for write in a transaction that stays open while the dialog is
 * shown, and returns false with the transaction aborted when there are no layers. Apply writes the
 * check states, commits, and starts a fresh transaction with the underlay reopened for read and
 * redrawn. OK writes only changes not yet applied. When the dialog closes, the current transaction
 * is committed on OK and aborted otherwise, so changes already applied stay. A nested comparer
 * sorts the list by state or name.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Internal.Forms;
using Autodesk.AutoCAD.EditorInput;


namespace Autodesk.AutoCAD.Underlay
{
    /// <summary>
    /// UnderlayLayersDialog Dialog class
    /// </summary>
    /// 
    public class UnderlayLayersDialog : System.Windows.Forms.Form
    {
        private const string HIDC_UNDERLAYLAYERS_STATECOLUMNHEADER = "HIDC_UNDERLAYLAYERS_STATECOLUMNHEADER";
        private const string HIDC_UNDERLAYLAYERS_NAMECOLUMNHEADER = "HIDC_UNDERLAYLAYERS_NAMECOLUMNHEADER";
        /// <summary>
        /// The underlayreference the list views
        /// </summary>
        private UnderlayReference underlayRef = null;
        /// <summary>
        /// Id of the underlay whose layers may be edited through this dialog.
        /// </summary>
        private ObjectId underlayId = ObjectId.Null;
        /// <summary>
        /// Transaction that this dialog uses to edit the underlay layers.
        /// </summary>
        private Transaction activeTransaction = null;
        /// <summary>
        /// Sorter for sorting the items in the list view
        /// </summary>
        private ListViewColumnSorter lvwColumnSorter;
        /// <summary>
        /// Helper for launching help context
        /// </summary>
        private Autodesk.AutoCAD.Internal.Forms.HelpProvider m_helpProvider;

        #region Windows Form Designer generated code
        // Required designer variable.
        private System.ComponentModel.Container components = null;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonApply;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonHelp;
        /// <summary>
        /// Column 0 shows the on/off checkbox and column 1 the layer name; each item's Name is the
        /// layer name, used later to find it again.
        /// </summary>
        private ExListView layerListView;
        private ImageList imageList1;
        /// <summary>
        /// Holds the on and off items, which act on every selected row at once.
        /// </summary>
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.ToolStripMenuItem layersOnToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem layersOffToolStripMenuItem;
        private ExColumnHeader layerStateColumnHeader;
        private ExColumnHeader layerNameColumnHeader;

        /// <summary>
        /// UnderlayLayersDialog class constructor
        /// </summary>
        public UnderlayLayersDialog(string underlayExtension)
        {
            // The help topic and prefix depend on the file type and are set before the form is
            // built.
            m_helpProvider = new Autodesk.AutoCAD.Internal.Forms.HelpProvider();

            // The comparison is exact and case-sensitive; anything other than "DGN" gets the DWF
            // help topic.
            if (underlayExtension == "DGN")
            {
                m_helpProvider.HelpTopic = "DGNLAYERS";
                m_helpProvider.HelpPrefix = "DGNL";
            }
            else
            {
                DebugUtil.Assert(underlayExtension == "DWF", "Unexpected refType!");

                m_helpProvider.HelpTopic = "DWFLAYERS";
                m_helpProvider.HelpPrefix = "DWFL";
            }

            InitializeComponent();

            // The file type fills the placeholder in the localized title.
            Text = String.Format(LocalResources.GetString("IDS_LAYERDIALOGTITLE"), underlayExtension);

            activeTransaction = null;
        }

        /// <summary>
        /// Must be called before the dialog is shown, since it opens the transaction that OnClosed
        /// commits or aborts.
        /// </summary>
        public bool Initialize(ObjectId id, string underlayExtension)
        {
            underlayId = id;

            // This transaction is kept across calls. Apply replaces it, and OnClosed finishes
            // whichever one is current.
            activeTransaction = Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction();
            underlayRef = activeTransaction.GetObject(underlayId, OpenMode.ForWrite) as UnderlayReference;

            // Verify we got data, if not print out a message.
            if (underlayRef.UnderlayLayerCollection.Count == 0)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n"
                    + LocalResources.GetString(underlayExtension == "DGN" 
                        ? "ERR_NODGNLAYERDATA"
                        : "ERR_NODWFLAYERDATA"));
                // Aborting here means nothing stays open when the caller gets false.
                activeTransaction.Abort();
                return false;
            }

            // Display the current layers in the dgn underlay file.
            this.SuspendLayout();

            // The columns are added here rather than in the designer code, with the state column
            // at index 0 and the name column at index 1.
            layerListView.Columns.AddRange(new ExColumnHeader[] {
                                               layerStateColumnHeader,
                                               layerNameColumnHeader});

            ListViewItem item;

            // Add the underlayRef reference to the list box.
            foreach (UnderlayLayer layer in underlayRef.UnderlayLayerCollection)
            {
                // A layer with an empty name gets no row, because the name is the only key. OK and
                // Apply then leave that layer's state untouched.
                if (layer.Name.Length > 0)
                {
                    item = new ListViewItem();
                    // A checked box means On; every other state shows as unchecked.
                    item.Checked = layer.State == UnderlayLayerState.On;
                    // The name becomes subitem 1 and subitem 0 keeps empty text, which is what
                    // makes the sorter compare check states on the state column.
                    item.SubItems.Add(layer.Name);

                    // Name of the item is used as a key to the underlay layer
                    // collection for future changes
                    item.Name = layer.Name;

                    layerListView.Items.Add(item);
                }
            }

            // The list starts sorted by name in ascending order; assigning the sorter triggers the
            // first sort.
            lvwColumnSorter = new ListViewColumnSorter();
            lvwColumnSorter.SortColumn = 1;
            layerListView.ListViewItemSorter = lvwColumnSorter;

            this.ResumeLayout();
            // Apply starts disabled, so OK writes nothing unless a checkbox changes after the list
            // is filled.
            buttonApply.Enabled = false;

            return true;
        }

        /// <summary>
        /// Make sure the transaction is either committed or aborted when the dialog is closed.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            // OK commits. Cancel, the close box and any other result abort, which discards only
            // changes made since the last Apply.
            if (DialogResult == DialogResult.OK)
            {
                activeTransaction.Commit();
            }
            else
            {
                activeTransaction.Abort();
            }

            base.OnClosed(e);
        }

        private void buttonOK_Click(object sender, System.EventArgs e)
        {
            // Save the active layers to the underlayRef.
            if (buttonApply.Enabled)
            {
                // After an Apply the underlay is open for read, so it must be upgraded before its
                // layers can be written.
                underlayRef.UpgradeOpen();
                
                // layerIndex counts every layer, unnamed ones included, so it stays aligned with
                // the collection's order when each changed layer is stored back at its position.
                int layerIndex = 0;
                UnderlayLayerCollection layers = underlayRef.UnderlayLayerCollection;
                foreach (UnderlayLayer layer in layers)
                {
                    // Find the listitem with matching names
                    ListViewItem item = layerListView.Items[layer.Name];
                    // Layers without a matching row keep their state.
                    if (item != null)
                    {
                        layer.State = item.Checked ? UnderlayLayerState.On : UnderlayLayerState.Off;
                        layers[layerIndex] = layer;
                    }

                    layerIndex++;
                }
            }
            
            // Setting DialogResult to OK before Close is what makes OnClosed commit rather than
            // abort.
            DialogResult = DialogResult.OK;                    
            Close();
        }

        /// <summary>
        /// Clicking the sorted column again reverses the order; clicking another column sorts it
        /// ascending. For example, two clicks on the name column give descending names, then a
        /// click on the state column gives ascending states.
        /// </summary>
        private void layerListView_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if ( e.Column == lvwColumnSorter.SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (lvwColumnSorter.Order == SortOrder.Ascending)
                {
                    lvwColumnSorter.Order = SortOrder.Descending;
                }
                else
                {
                    lvwColumnSorter.Order = SortOrder.Ascending;
                }
             }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                lvwColumnSorter.SortColumn = e.Column;
                lvwColumnSorter.Order = SortOrder.Ascending;
            }
            
            // Perform the sort with these new sort options.
            layerListView.Sort();
        }

        /// <summary>
        /// Writes the same way as OK but without checking for changes, then commits at once so the
        /// drawing shows the result while the dialog stays open.
        /// </summary>
        private void buttonApply_Click(object sender, System.EventArgs e)
        {
            // Save the active layers to the underlayRef.
            underlayRef.UpgradeOpen();
                
            int layerIndex = 0;
            UnderlayLayerCollection layers = underlayRef.UnderlayLayerCollection;
            foreach (UnderlayLayer layer in layers)
            {
                // Find the listitem with matching names
                ListViewItem item = layerListView.Items[layer.Name];
                if (item != null)
                {
                    layer.State = item.Checked ? UnderlayLayerState.On : UnderlayLayerState.Off;
                    layers[layerIndex] = layer;
                }

                layerIndex++;
            }

            CommitAndReOpen();

            // Disabled again until the next checkbox change, so a later OK skips writing values
            // already committed.
            buttonApply.Enabled = false;
        }

        /// <summary>
        /// Setting Checked raises ItemCheck, which enables Apply just as a click on the box would.
        /// </summary>
        private void layersOnToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            foreach (ListViewItem item in layerListView.SelectedItems)
            {
                item.Checked = true;
            }
        }

        private void layersOffToolStripMenuItem_Click(object sender, System.EventArgs e)
        {
            foreach (ListViewItem item in layerListView.SelectedItems)
            {
                item.Checked = false;
            }
        }

        private void layerListView_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Fires for any check change, including those made from the context menu.
            buttonApply.Enabled = true;
        }

        /// <summary>
        /// The commit makes the applied layer states permanent. The new transaction reopens the
        /// underlay for read, and Draw and UpdateScreen refresh the view. A later OK or Apply
        /// upgrades it to write again.
        /// </summary>
        private void CommitAndReOpen()
        {
            activeTransaction.Commit();
            activeTransaction.Dispose();

            activeTransaction = Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction();
            underlayRef = activeTransaction.GetObject(underlayId, OpenMode.ForRead) as UnderlayReference;
            
            underlayRef.Draw();
            Application.UpdateScreen();
        }

        private void Commit()
        {
            activeTransaction.Commit();
        }

        private void buttonHelp_Click(object sender, System.EventArgs e)
        {
            m_helpProvider.InvokeHelp();
        }

        private void UnderlayLayersDialog_HelpRequested(object sender, System.Windows.Forms.HelpEventArgs hlpevent)
        {
            m_helpProvider.InvokeHelp();            
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The transaction is disposed only when managed resources are being released and the
            // designer container exists.
            if (disposing && components != null)
            {
                components.Dispose();

                if (activeTransaction != null)
                {
                    activeTransaction.Dispose();
                }
            }

            base.Dispose(disposing);
        }
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UnderlayLayersDialog));
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonApply = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonHelp = new System.Windows.Forms.Button();
            this.layerListView = new Autodesk.AutoCAD.Internal.Forms.ExListView();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.layersOnToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.layersOffToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.layerStateColumnHeader = new Autodesk.AutoCAD.Internal.Forms.ExColumnHeader();
            this.layerNameColumnHeader = new Autodesk.AutoCAD.Internal.Forms.ExColumnHeader();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonApply
            // 
            resources.ApplyResources(this.buttonApply, "buttonApply");
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.UseVisualStyleBackColor = true;
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonHelp
            // 
            resources.ApplyResources(this.buttonHelp, "buttonHelp");
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
            // 
            // layerListView
            // 
            resources.ApplyResources(this.layerListView, "layerListView");
            this.layerListView.CheckBoxes = true;
            this.layerListView.ContextMenuStrip = this.contextMenuStrip1;
            this.layerListView.DoubleClickActivation = false;
            this.layerListView.FullRowSelect = true;
            this.layerListView.HeaderContextMenu = null;
            this.layerListView.LastRightClickedColumn = -1;
            this.layerListView.Name = "layerListView";
            this.layerListView.ShowItemToolTips = true;
            this.layerListView.SortColumn = -1;
            this.layerListView.SortOnColumnClick = true;
            this.layerListView.StateImageList = this.imageList1;
            this.layerListView.UseCompatibleStateImageBehavior = false;
            this.layerListView.View = System.Windows.Forms.View.Details;
            this.layerListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.layerListView_ColumnClick);
            this.layerListView.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.layerListView_ItemCheck);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.DropShadowEnabled = false;
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.layersOnToolStripMenuItem,
            this.layersOffToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.contextMenuStrip1.ShowImageMargin = false;
            resources.ApplyResources(this.contextMenuStrip1, "contextMenuStrip1");
            // 
            // layersOnToolStripMenuItem
            // 
            this.layersOnToolStripMenuItem.Name = "layersOnToolStripMenuItem";
            resources.ApplyResources(this.layersOnToolStripMenuItem, "layersOnToolStripMenuItem");
            this.layersOnToolStripMenuItem.Click += new System.EventHandler(this.layersOnToolStripMenuItem_Click);
            // 
            // layersOffToolStripMenuItem
            // 
            this.layersOffToolStripMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.layersOffToolStripMenuItem.Name = "layersOffToolStripMenuItem";
            resources.ApplyResources(this.layersOffToolStripMenuItem, "layersOffToolStripMenuItem");
            this.layersOffToolStripMenuItem.Click += new System.EventHandler(this.layersOffToolStripMenuItem_Click);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "icon1.ico");
            this.imageList1.Images.SetKeyName(1, "Icon2.ico");
            // 
            // layerStateColumnHeader
            // 
            this.layerStateColumnHeader.AllowCellEdit = false;
            resources.ApplyResources(this.layerStateColumnHeader, "layerStateColumnHeader");
            // 
            // layerNameColumnHeader
            // 
            this.layerNameColumnHeader.AllowCellEdit = false;
            resources.ApplyResources(this.layerNameColumnHeader, "layerNameColumnHeader");
            // 
            // UnderlayLayersDialog
            // 
            this.AcceptButton = this.buttonOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.layerListView);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.buttonOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UnderlayLayersDialog";
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.HelpRequested += new System.Windows.Forms.HelpEventHandler(this.UnderlayLayersDialog_HelpRequested);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        #region Implementation of the IComparer for sorting the List Items in the ListView

        /// <summary>
        /// Sorts by either column. The state column orders by checkbox and the name column by text,
        /// with descending order done by negating the result.
        /// </summary>
        class ListViewColumnSorter : System.Collections.IComparer
        {
            SortOrder order = SortOrder.Ascending;
            /// <summary>
            /// Starts at 0, but Initialize sets it to 1 so the first sort is by name.
            /// </summary>
            int col;

            #region Implementation of IComparer

            public int Compare(object x, object y)
            {
                String xt = ((ListViewItem)x).SubItems[col].Text;
                String yt = ((ListViewItem)y).SubItems[col].Text;

                int res;

                // Both state cells have empty text, so the check states decide the order:
                // unchecked comes before checked when ascending. For example, checked x and
                // unchecked y give 1.
                if (col == 0 && xt.Length == 0 && yt.Length == 0) // on state column
                {
                    if (((ListViewItem)x).Checked == ((ListViewItem)y).Checked)
                        res = 0;
                    else if (((ListViewItem)x).Checked)
                        res = 1;
                    else 
                        res = -1;
                }
                else
                {
                    // Compares names with String.Compare in the current culture.
                    res = String.Compare(xt, yt);
                }

                // Descending order negates the result, so equal items stay equal.
                if (order != SortOrder.Ascending)
                    return -res;

                return res;
            }

            #endregion

            #region Data Members
	
            /// <summary>
            /// column to sort
            /// </summary>
            public int SortColumn {
                get { return col; }
                set { col = value; }
            }

            /// <summary>
            /// set / get the sorting order
            /// </summary>
            public SortOrder Order {
                get { return order; }
                set { order = value; }
            }
            #endregion
        }

        #endregion
    }
}
