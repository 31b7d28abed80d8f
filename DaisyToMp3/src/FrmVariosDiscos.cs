/*
 * Modal dialog that asks how a book spread over several CDs should be converted: the whole book,
 * or only one CD. Each choice button stores the matching MultipartConversionType and closes the
 * dialog with OK. Cancel closes it with Cancel and leaves the property at its default, Completa,
 * so callers should check DialogResult before reading the choice. Captions are loaded from
 * LanManager when the form loads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;


namespace DaisyToMp3
{
	/// <summary>
	/// Summary description for FrmVariosDiscos.
	/// </summary>
	public class FrmVariosDiscos : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button BtnCompleto;
		private System.Windows.Forms.Button BtnSolo;
		private System.Windows.Forms.Button BtnCancelar;
		private System.Windows.Forms.TextBox TxtInfo;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;


		private Conversion.MultipartConversionTypes multipartConversionType;
		public Conversion.MultipartConversionTypes MultipartConversionType
		{
			get
			{ 
				return multipartConversionType;
			}
			// Private setter, so only the button handlers in this form can change the choice.
			private set
			{
				multipartConversionType = value;
			}
		}
		public FrmVariosDiscos()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void BtnCompleto_Click(object sender, System.EventArgs e)
		{
			MultipartConversionType = Conversion.MultipartConversionTypes.Completa;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void BtnSolo_Click(object sender, System.EventArgs e)
		{
			MultipartConversionType = Conversion.MultipartConversionTypes.SoloUnCD;
			DialogResult = DialogResult.OK;
			Close();
		}

		private void Cancelar_Click(object sender, System.EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		/// <summary>
		/// Replaces the designer's fixed Spanish captions with localized text. The info box gets
		/// the same string as both its accessible name and its description, and SelectAll selects
		/// its text once it is loaded.
		/// </summary>
		private void FrmVariosDiscos_Load(object sender, System.EventArgs e)
		{
			this.Text = LanManager.GetText("frmVariosDiscos", "msgTitulo");
			TxtInfo.Text = LanManager.GetText("frmVariosDiscos", "msgExplicacion");
			BtnCompleto.Text = LanManager.GetText("frmVariosDiscos", "msgBtnCompleto");
			BtnSolo.Text = LanManager.GetText("frmVariosDiscos", "msgBtnSolo");
			BtnCancelar.Text = LanManager.GetText("frmVariosDiscos", "msgBtnCancelar");
			TxtInfo.AccessibleName = TxtInfo.AccessibleDescription = LanManager.GetText("frmVariosDiscos", "msgLblInfo");
			TxtInfo.SelectAll();

		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.BtnCompleto = new System.Windows.Forms.Button();
			this.BtnSolo = new System.Windows.Forms.Button();
			this.BtnCancelar = new System.Windows.Forms.Button();
			this.TxtInfo = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// BtnCompleto
			// 
			this.BtnCompleto.AutoSize = true;
			this.BtnCompleto.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BtnCompleto.Location = new System.Drawing.Point(15, 80);
			this.BtnCompleto.Name = "BtnCompleto";
			this.BtnCompleto.Size = new System.Drawing.Size(281, 23);
			this.BtnCompleto.TabIndex = 1;
			this.BtnCompleto.UseVisualStyleBackColor = true;
			this.BtnCompleto.Click += new System.EventHandler(this.BtnCompleto_Click);
			// 
			// BtnSolo
			// 
			this.BtnSolo.AutoSize = true;
			this.BtnSolo.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BtnSolo.Location = new System.Drawing.Point(15, 118);
			this.BtnSolo.Name = "BtnSolo";
			this.BtnSolo.Size = new System.Drawing.Size(142, 23);
			this.BtnSolo.TabIndex = 2;
			this.BtnSolo.UseVisualStyleBackColor = true;
			this.BtnSolo.Click += new System.EventHandler(this.BtnSolo_Click);
			// 
			// BtnCancelar
			// 
			this.BtnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.BtnCancelar.Location = new System.Drawing.Point(50, 156);
			this.BtnCancelar.Name = "BtnCancelar";
			this.BtnCancelar.Size = new System.Drawing.Size(75, 23);
			this.BtnCancelar.TabIndex = 3;
			this.BtnCancelar.Text = "&Cancelar";
			this.BtnCancelar.UseVisualStyleBackColor = true;
			this.BtnCancelar.Click += new System.EventHandler(this.Cancelar_Click);
			// 
			// TxtInfo
			// 
			this.TxtInfo.AccessibleDescription = "";
			this.TxtInfo.AccessibleName = "";
			this.TxtInfo.Location = new System.Drawing.Point(15, 15);
			this.TxtInfo.Multiline = true;
			this.TxtInfo.Name = "TxtInfo";
			this.TxtInfo.ReadOnly = true;
			this.TxtInfo.Size = new System.Drawing.Size(257, 50);
			this.TxtInfo.TabIndex = 0;
			// 
			// FrmVariosDiscos
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.BtnCancelar;
			this.ClientSize = new System.Drawing.Size(284, 262);
			this.Controls.Add(this.TxtInfo);
			this.Controls.Add(this.BtnCancelar);
			this.Controls.Add(this.BtnSolo);
			this.Controls.Add(this.BtnCompleto);
			this.Name = "FrmVariosDiscos";
			this.Text = "Libro en varios cds";
			this.Load += new System.EventHandler(this.FrmVariosDiscos_Load);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
