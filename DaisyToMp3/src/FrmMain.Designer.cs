namespace DaisyToMp3
{
    partial class FrmMain
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.BtnIniciar = new System.Windows.Forms.Button();
            this.BtnSalir = new System.Windows.Forms.Button();
            this.TxtInfo = new System.Windows.Forms.TextBox();
            this.ProgressBarConversion = new System.Windows.Forms.ProgressBar();
            this.AppMenu = new System.Windows.Forms.MenuStrip();
            this.MnuHerramientas = new System.Windows.Forms.ToolStripMenuItem();
            this.MnuHerramientasIdioma = new System.Windows.Forms.ToolStripMenuItem();
            this.MnuHerramientasDonar = new System.Windows.Forms.ToolStripMenuItem();
            this.MnuHerramientasBuscarActualizaciones = new System.Windows.Forms.ToolStripMenuItem();
            this.MnuHerramientasBuscarActualizacionesBeta = new System.Windows.Forms.ToolStripMenuItem();
            this.MnuAyuda = new System.Windows.Forms.ToolStripMenuItem();
            this.MnuAyudaAcercaDe = new System.Windows.Forms.ToolStripMenuItem();
            this.MnuAyudaManual = new System.Windows.Forms.ToolStripMenuItem();
            this.ChkShutdown = new System.Windows.Forms.CheckBox();
            this.AppMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // BtnIniciar
            // 
            this.BtnIniciar.AccessibleDescription = "Iniciar...";
            this.BtnIniciar.AccessibleName = "Iniciar...";
            this.BtnIniciar.AutoSize = true;
            this.BtnIniciar.Location = new System.Drawing.Point(11, 37);
            this.BtnIniciar.Margin = new System.Windows.Forms.Padding(2);
            this.BtnIniciar.Name = "BtnIniciar";
            this.BtnIniciar.Size = new System.Drawing.Size(56, 23);
            this.BtnIniciar.TabIndex = 0;
            this.BtnIniciar.Text = "&Iniciar...";
            this.BtnIniciar.UseVisualStyleBackColor = true;
            this.BtnIniciar.Click += new System.EventHandler(this.BtnIniciar_Click);
            // 
            // BtnSalir
            // 
            this.BtnSalir.AccessibleDescription = "Salir";
            this.BtnSalir.AccessibleName = "Salir";
            this.BtnSalir.AutoSize = true;
            this.BtnSalir.Location = new System.Drawing.Point(11, 60);
            this.BtnSalir.Margin = new System.Windows.Forms.Padding(2);
            this.BtnSalir.Name = "BtnSalir";
            this.BtnSalir.Size = new System.Drawing.Size(56, 23);
            this.BtnSalir.TabIndex = 1;
            this.BtnSalir.Text = "&Salir";
            this.BtnSalir.UseVisualStyleBackColor = true;
            this.BtnSalir.Click += new System.EventHandler(this.BtnSalir_Click);
            // 
            // TxtInfo
            // 
            this.TxtInfo.AccessibleDescription = "Progreso:";
            this.TxtInfo.AccessibleName = "Progreso:";
            this.TxtInfo.Location = new System.Drawing.Point(11, 95);
            this.TxtInfo.Margin = new System.Windows.Forms.Padding(2);
            this.TxtInfo.Multiline = true;
            this.TxtInfo.Name = "TxtInfo";
            this.TxtInfo.ReadOnly = true;
            this.TxtInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.TxtInfo.Size = new System.Drawing.Size(200, 82);
            this.TxtInfo.TabIndex = 2;
            // 
            // ProgressBarConversion
            // 
            this.ProgressBarConversion.AccessibleDescription = "Progreso de la conversión";
            this.ProgressBarConversion.AccessibleName = "Progreso de la conversión:";
            this.ProgressBarConversion.Location = new System.Drawing.Point(11, 337);
            this.ProgressBarConversion.Margin = new System.Windows.Forms.Padding(2);
            this.ProgressBarConversion.Name = "ProgressBarConversion";
            this.ProgressBarConversion.Size = new System.Drawing.Size(75, 19);
            this.ProgressBarConversion.TabIndex = 4;
            // 
            // AppMenu
            // 
            this.AppMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MnuHerramientas,
            this.MnuAyuda});
            this.AppMenu.Location = new System.Drawing.Point(0, 0);
            this.AppMenu.Name = "AppMenu";
            this.AppMenu.Size = new System.Drawing.Size(584, 24);
            this.AppMenu.TabIndex = 4;
            // 
            // MnuHerramientas
            // 
            this.MnuHerramientas.AccessibleDescription = "";
            this.MnuHerramientas.AccessibleName = "";
            this.MnuHerramientas.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.MnuHerramientas.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MnuHerramientasIdioma,
            this.MnuHerramientasDonar,
            this.MnuHerramientasBuscarActualizaciones,
            this.MnuHerramientasBuscarActualizacionesBeta});
            this.MnuHerramientas.Name = "MnuHerramientas";
            this.MnuHerramientas.Size = new System.Drawing.Size(12, 20);
            this.MnuHerramientas.DropDownOpening += new System.EventHandler(this.MnuHerramientas_DropDownOpening);
            // 
            // MnuHerramientasIdioma
            // 
            this.MnuHerramientasIdioma.Name = "MnuHerramientasIdioma";
            this.MnuHerramientasIdioma.Size = new System.Drawing.Size(180, 22);
            this.MnuHerramientasIdioma.Text = "&Idioma";
            // 
            // MnuHerramientasDonar
            // 
            this.MnuHerramientasDonar.Name = "MnuHerramientasDonar";
            this.MnuHerramientasDonar.Size = new System.Drawing.Size(180, 22);
            this.MnuHerramientasDonar.Text = "toolStripMenuItem1";
            this.MnuHerramientasDonar.Click += new System.EventHandler(this.MnuHerramientasDonar_Click);
            // 
            // MnuHerramientasBuscarActualizaciones
            // 
            this.MnuHerramientasBuscarActualizaciones.Name = "MnuHerramientasBuscarActualizaciones";
            this.MnuHerramientasBuscarActualizaciones.Size = new System.Drawing.Size(180, 22);
            this.MnuHerramientasBuscarActualizaciones.Text = "toolStripMenuItem1";
            this.MnuHerramientasBuscarActualizaciones.Click += new System.EventHandler(this.MnuHerramientasBuscarActualizaciones_Click);
            // 
            // MnuHerramientasBuscarActualizacionesBeta
            // 
            this.MnuHerramientasBuscarActualizacionesBeta.Name = "MnuHerramientasBuscarActualizacionesBeta";
            this.MnuHerramientasBuscarActualizacionesBeta.Size = new System.Drawing.Size(180, 22);
            this.MnuHerramientasBuscarActualizacionesBeta.Text = "toolStripMenuItem1";
            this.MnuHerramientasBuscarActualizacionesBeta.Click += new System.EventHandler(this.MnuHerramientasBuscarActualizacionesBeta_Click);
            // 
            // MnuAyuda
            // 
            this.MnuAyuda.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.MnuAyuda.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MnuAyudaAcercaDe,
            this.MnuAyudaManual});
            this.MnuAyuda.Name = "MnuAyuda";
            this.MnuAyuda.Size = new System.Drawing.Size(125, 20);
            this.MnuAyuda.Text = "toolStripMenuItem1";
            // 
            // MnuAyudaAcercaDe
            // 
            this.MnuAyudaAcercaDe.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.MnuAyudaAcercaDe.Name = "MnuAyudaAcercaDe";
            this.MnuAyudaAcercaDe.Size = new System.Drawing.Size(199, 22);
            this.MnuAyudaAcercaDe.Text = "toolStripMenuItem1";
            this.MnuAyudaAcercaDe.Click += new System.EventHandler(this.MnuAyudaAcercaDe_Click);
            // 
            // MnuAyudaManual
            // 
            this.MnuAyudaManual.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.MnuAyudaManual.Name = "MnuAyudaManual";
            this.MnuAyudaManual.ShortcutKeys = System.Windows.Forms.Keys.F1;
            this.MnuAyudaManual.Size = new System.Drawing.Size(199, 22);
            this.MnuAyudaManual.Text = "toolStripMenuItem1";
            this.MnuAyudaManual.Click += new System.EventHandler(this.MnuAyudaManual_Click);
            // 
            // ChkShutdown
            // 
            this.ChkShutdown.AutoSize = true;
            this.ChkShutdown.Location = new System.Drawing.Point(19, 287);
            this.ChkShutdown.Name = "ChkShutdown";
            this.ChkShutdown.Size = new System.Drawing.Size(60, 17);
            this.ChkShutdown.TabIndex = 3;
            this.ChkShutdown.Text = "Apagar";
            this.ChkShutdown.UseVisualStyleBackColor = true;
            this.ChkShutdown.Visible = false;
            this.ChkShutdown.CheckedChanged += new System.EventHandler(this.ChkShutdown_CheckedChanged);
            // 
            // FrmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(584, 362);
            this.Controls.Add(this.ChkShutdown);
            this.Controls.Add(this.ProgressBarConversion);
            this.Controls.Add(this.TxtInfo);
            this.Controls.Add(this.BtnSalir);
            this.Controls.Add(this.BtnIniciar);
            this.Controls.Add(this.AppMenu);
            this.MainMenuStrip = this.AppMenu;
            this.Margin = new System.Windows.Forms.Padding(2);
            this.Name = "FrmMain";
            this.Text = "DaisyConverter";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FrmMain_FormClosed);
            this.Load += new System.EventHandler(this.FrmMain_Load);
            this.AppMenu.ResumeLayout(false);
            this.AppMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button BtnSalir;
        private System.Windows.Forms.TextBox TxtInfo;
        private System.Windows.Forms.ProgressBar ProgressBarConversion;
        private System.Windows.Forms.MenuStrip AppMenu;
        private System.Windows.Forms.ToolStripMenuItem MnuHerramientas;
        private System.Windows.Forms.ToolStripMenuItem MnuHerramientasIdioma;
        private System.Windows.Forms.ToolStripMenuItem MnuAyuda;
        private System.Windows.Forms.ToolStripMenuItem MnuAyudaAcercaDe;
        private System.Windows.Forms.ToolStripMenuItem MnuAyudaManual;
        private System.Windows.Forms.ToolStripMenuItem MnuHerramientasDonar;
        public System.Windows.Forms.Button BtnIniciar;
        private System.Windows.Forms.ToolStripMenuItem MnuHerramientasBuscarActualizaciones;
        private System.Windows.Forms.ToolStripMenuItem MnuHerramientasBuscarActualizacionesBeta;
        private System.Windows.Forms.CheckBox ChkShutdown;
    }
}
