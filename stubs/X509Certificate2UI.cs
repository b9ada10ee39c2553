// Sustituto (stand-in) de los diálogos de certificados de Windows (X509Certificate2UI), que Mono no implementa:
// ventanas WinForms simples, compiladas en el componente solo cuando no se construye en Windows.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
	internal static class X509Certificate2UI
	{
		/// <summary>
		/// selectionFlag is ignored here, so only one certificate can be picked, unlike the Windows
		/// dialog, which allows several with X509SelectionFlag.MultiSelection.
		/// </summary>
		public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
		{
			Form ventana = new Form();
			ListBox lista = new ListBox();
			Label mensaje = new Label();
			Button aceptar = new Button();
			X509Certificate2Collection seleccion = new X509Certificate2Collection();

			ventana.Text = title;
			mensaje.Text = message;
			mensaje.Dock = DockStyle.Top;
			lista.Dock = DockStyle.Fill;
			aceptar.Text = "Aceptar";
			aceptar.Dock = DockStyle.Bottom;
			aceptar.DialogResult = DialogResult.OK;
			ventana.AcceptButton = aceptar;
			ventana.Controls.AddRange(new Control[] { lista, mensaje, aceptar });

			foreach (X509Certificate2 certificado in certificates)
			{
				lista.Items.Add(certificado.Subject);
			}
			if (lista.Items.Count > 0)
			{
				lista.SelectedIndex = 0;
			}

			if (ventana.ShowDialog() == DialogResult.OK && lista.SelectedIndex >= 0)
			{
				seleccion.Add(certificates[lista.SelectedIndex]);
			}
			return seleccion;
		}

		public static void DisplayCertificate(X509Certificate2 certificate)
		{
			Form ventana = new Form();
			TextBox texto = new TextBox();

			ventana.Text = certificate.Subject;
			texto.Multiline = true;
			texto.ReadOnly = true;
			texto.ScrollBars = ScrollBars.Both;
			texto.Dock = DockStyle.Fill;
			texto.Text = certificate.ToString(true);
			ventana.Controls.Add(texto);
			ventana.ShowDialog();
		}
	}
}
