using System;
using System.Windows.Forms;

namespace P3DAircraftSelector
{
    partial class MainDialog
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainDialog));
            this.groupBoxModelTree = new System.Windows.Forms.GroupBox();
            this.cbFavorites = new System.Windows.Forms.CheckBox();
            this.bTurnRight = new System.Windows.Forms.Button();
            this.bTurnLeft = new System.Windows.Forms.Button();
            this.cbPosLock = new System.Windows.Forms.CheckBox();
            this.bNextLivery = new System.Windows.Forms.Button();
            this.bPrevLivery = new System.Windows.Forms.Button();
            this.bNextModel = new System.Windows.Forms.Button();
            this.bPrevModel = new System.Windows.Forms.Button();
            this.buttonApplyFilter = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.tbFilter = new System.Windows.Forms.TextBox();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.bFlySelected = new System.Windows.Forms.Button();
            this.bClose = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.bAddFav = new System.Windows.Forms.Button();
            this.thumbnailList = new System.Windows.Forms.ImageList(this.components);
            this.groupBoxModelTree.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxModelTree
            // 
            this.groupBoxModelTree.Controls.Add(this.cbFavorites);
            this.groupBoxModelTree.Controls.Add(this.bTurnRight);
            this.groupBoxModelTree.Controls.Add(this.bTurnLeft);
            this.groupBoxModelTree.Controls.Add(this.cbPosLock);
            this.groupBoxModelTree.Controls.Add(this.bNextLivery);
            this.groupBoxModelTree.Controls.Add(this.bPrevLivery);
            this.groupBoxModelTree.Controls.Add(this.bNextModel);
            this.groupBoxModelTree.Controls.Add(this.bPrevModel);
            this.groupBoxModelTree.Controls.Add(this.buttonApplyFilter);
            this.groupBoxModelTree.Controls.Add(this.label1);
            this.groupBoxModelTree.Controls.Add(this.tbFilter);
            this.groupBoxModelTree.Controls.Add(this.treeView1);
            this.groupBoxModelTree.Location = new System.Drawing.Point(12, 63);
            this.groupBoxModelTree.Name = "groupBoxModelTree";
            this.groupBoxModelTree.Size = new System.Drawing.Size(365, 369);
            this.groupBoxModelTree.TabIndex = 11;
            this.groupBoxModelTree.TabStop = false;
            this.groupBoxModelTree.Text = "Choose sim object";
            // 
            // cbFavorites
            // 
            this.cbFavorites.AutoSize = true;
            this.cbFavorites.Checked = true;
            this.cbFavorites.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbFavorites.Location = new System.Drawing.Point(260, 313);
            this.cbFavorites.Name = "cbFavorites";
            this.cbFavorites.Size = new System.Drawing.Size(91, 17);
            this.cbFavorites.TabIndex = 16;
            this.cbFavorites.Text = "Favorites only";
            this.cbFavorites.UseVisualStyleBackColor = true;
            this.cbFavorites.Click += new System.EventHandler(this.cbFavorites_Click);
            // 
            // bTurnRight
            // 
            this.bTurnRight.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.bTurnRight.Location = new System.Drawing.Point(186, 309);
            this.bTurnRight.Name = "bTurnRight";
            this.bTurnRight.Size = new System.Drawing.Size(56, 23);
            this.bTurnRight.TabIndex = 15;
            this.bTurnRight.Text = "-->";
            this.bTurnRight.UseVisualStyleBackColor = true;
            this.bTurnRight.MouseDown += new System.Windows.Forms.MouseEventHandler(this.bTurnRight_MouseDown);
            this.bTurnRight.MouseUp += new System.Windows.Forms.MouseEventHandler(this.bTurnRight_MouseUp);
            // 
            // bTurnLeft
            // 
            this.bTurnLeft.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.bTurnLeft.Location = new System.Drawing.Point(121, 309);
            this.bTurnLeft.Name = "bTurnLeft";
            this.bTurnLeft.Size = new System.Drawing.Size(56, 23);
            this.bTurnLeft.TabIndex = 14;
            this.bTurnLeft.Text = "<---";
            this.bTurnLeft.UseVisualStyleBackColor = true;
            this.bTurnLeft.MouseDown += new System.Windows.Forms.MouseEventHandler(this.bTurnLeft_MouseDown);
            this.bTurnLeft.MouseUp += new System.Windows.Forms.MouseEventHandler(this.bTurnLeft_MouseUp);
            // 
            // cbPosLock
            // 
            this.cbPosLock.AutoSize = true;
            this.cbPosLock.Checked = true;
            this.cbPosLock.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbPosLock.Location = new System.Drawing.Point(13, 313);
            this.cbPosLock.Name = "cbPosLock";
            this.cbPosLock.Size = new System.Drawing.Size(90, 17);
            this.cbPosLock.TabIndex = 13;
            this.cbPosLock.Text = "Position Lock";
            this.cbPosLock.UseVisualStyleBackColor = true;
            // 
            // bNextLivery
            // 
            this.bNextLivery.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.bNextLivery.Location = new System.Drawing.Point(275, 340);
            this.bNextLivery.Name = "bNextLivery";
            this.bNextLivery.Size = new System.Drawing.Size(75, 23);
            this.bNextLivery.TabIndex = 13;
            this.bNextLivery.Text = "Next Livery";
            this.bNextLivery.UseVisualStyleBackColor = true;
            this.bNextLivery.Click += new System.EventHandler(this.bNextLivery_Click);
            // 
            // bPrevLivery
            // 
            this.bPrevLivery.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.bPrevLivery.Location = new System.Drawing.Point(194, 340);
            this.bPrevLivery.Name = "bPrevLivery";
            this.bPrevLivery.Size = new System.Drawing.Size(75, 23);
            this.bPrevLivery.TabIndex = 12;
            this.bPrevLivery.Text = "Prev. Livery";
            this.bPrevLivery.UseVisualStyleBackColor = true;
            this.bPrevLivery.Click += new System.EventHandler(this.bPrevLivery_Click);
            // 
            // bNextModel
            // 
            this.bNextModel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.bNextModel.Location = new System.Drawing.Point(94, 340);
            this.bNextModel.Name = "bNextModel";
            this.bNextModel.Size = new System.Drawing.Size(75, 23);
            this.bNextModel.TabIndex = 11;
            this.bNextModel.Text = "Next Model";
            this.bNextModel.UseVisualStyleBackColor = true;
            this.bNextModel.Click += new System.EventHandler(this.bNextModel_Click);
            // 
            // bPrevModel
            // 
            this.bPrevModel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.bPrevModel.Location = new System.Drawing.Point(13, 340);
            this.bPrevModel.Name = "bPrevModel";
            this.bPrevModel.Size = new System.Drawing.Size(75, 23);
            this.bPrevModel.TabIndex = 10;
            this.bPrevModel.Text = "Prev. Model";
            this.bPrevModel.UseVisualStyleBackColor = true;
            this.bPrevModel.Click += new System.EventHandler(this.bPrevModel_Click);
            // 
            // buttonApplyFilter
            // 
            this.buttonApplyFilter.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.buttonApplyFilter.Location = new System.Drawing.Point(275, 279);
            this.buttonApplyFilter.Name = "buttonApplyFilter";
            this.buttonApplyFilter.Size = new System.Drawing.Size(75, 23);
            this.buttonApplyFilter.TabIndex = 9;
            this.buttonApplyFilter.Text = "Apply filter";
            this.buttonApplyFilter.UseVisualStyleBackColor = true;
            this.buttonApplyFilter.Click += new System.EventHandler(this.buttonApplyFilter_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label1.Location = new System.Drawing.Point(17, 284);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(52, 13);
            this.label1.TabIndex = 8;
            this.label1.Text = "Filter text:";
            // 
            // tbFilter
            // 
            this.tbFilter.Location = new System.Drawing.Point(75, 281);
            this.tbFilter.Name = "tbFilter";
            this.tbFilter.Size = new System.Drawing.Size(194, 20);
            this.tbFilter.TabIndex = 7;
            // 
            // treeView1
            // 
            this.treeView1.ImageIndex = 0;
            this.treeView1.ImageList = this.thumbnailList;
            this.treeView1.Location = new System.Drawing.Point(13, 19);
            this.treeView1.Name = "treeView1";
            this.treeView1.SelectedImageIndex = 0;
            this.treeView1.Size = new System.Drawing.Size(337, 256);
            this.treeView1.TabIndex = 0;
            // 
            // bFlySelected
            // 
            this.bFlySelected.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.bFlySelected.Location = new System.Drawing.Point(281, 438);
            this.bFlySelected.Name = "bFlySelected";
            this.bFlySelected.Size = new System.Drawing.Size(96, 29);
            this.bFlySelected.TabIndex = 2;
            this.bFlySelected.Text = "Fly selected";
            this.bFlySelected.UseVisualStyleBackColor = true;
            this.bFlySelected.Click += new System.EventHandler(this.bFlySelected_Click);
            // 
            // bClose
            // 
            this.bClose.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.bClose.Location = new System.Drawing.Point(12, 438);
            this.bClose.Name = "bClose";
            this.bClose.Size = new System.Drawing.Size(96, 29);
            this.bClose.TabIndex = 12;
            this.bClose.Text = "Close";
            this.bClose.UseVisualStyleBackColor = true;
            this.bClose.Click += new System.EventHandler(this.bClose_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.progressBar1.Location = new System.Drawing.Point(13, 26);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(337, 10);
            this.progressBar1.TabIndex = 1;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.progressBar1);
            this.groupBox3.Location = new System.Drawing.Point(12, 12);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(365, 45);
            this.groupBox3.TabIndex = 10;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Scannig simulator";
            // 
            // bAddFav
            // 
            this.bAddFav.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.bAddFav.Location = new System.Drawing.Point(145, 438);
            this.bAddFav.Name = "bAddFav";
            this.bAddFav.Size = new System.Drawing.Size(96, 29);
            this.bAddFav.TabIndex = 13;
            this.bAddFav.Text = "Add as Favorite";
            this.bAddFav.UseVisualStyleBackColor = true;
            this.bAddFav.Click += new System.EventHandler(this.bAddFav_Click);
            // 
            // thumbnailList
            // 
            this.thumbnailList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.thumbnailList.ImageSize = new System.Drawing.Size(32, 24);
            this.thumbnailList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // MainDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(391, 477);
            this.Controls.Add(this.bAddFav);
            this.Controls.Add(this.bClose);
            this.Controls.Add(this.bFlySelected);
            this.Controls.Add(this.groupBoxModelTree);
            this.Controls.Add(this.groupBox3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainDialog";
            this.Text = "P3D V4 Aircraft Selector";
            this.groupBoxModelTree.ResumeLayout(false);
            this.groupBoxModelTree.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBoxModelTree;
        private System.Windows.Forms.Button buttonApplyFilter;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbFilter;
        private System.Windows.Forms.TreeView treeView1;
        private System.Windows.Forms.Button bFlySelected;
        private System.Windows.Forms.Button bClose;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button bNextLivery;
        private System.Windows.Forms.Button bPrevLivery;
        private System.Windows.Forms.Button bNextModel;
        private System.Windows.Forms.Button bPrevModel;
        private System.Windows.Forms.CheckBox cbPosLock;
        private System.Windows.Forms.Button bTurnRight;
        private System.Windows.Forms.Button bTurnLeft;
        private Button bAddFav;
        private CheckBox cbFavorites;
        private ImageList thumbnailList;
    }
}
