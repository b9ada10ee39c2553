/*
 * xUnit tests that drive the component against a disposable Mono certificate store built once in
 * the static constructor. Con_Ventana answers the modal dialogs the component opens and keeps the
 * last one in the static ventana, and Sin_Raiz briefly drops the test signer from the trusted
 * roots. Because the store, the environment variable and ventana are shared, the assembly
 * attribute turns off parallel runs. Firmar wraps Firmar_XML with defaults that sign #d1 as signer
 * 1 of 1 with an RDG certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Firma_XML_VALRONO_v1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Firma_XML_VALRONO_Pruebas
{
	public class Pruebas
	{
		const string Documento = "<data><timestamp>01-06-2020 10:00:00</timestamp><signatario><fechafirma>01-06-2020 10:00:00</fechafirma></signatario><signatario><fechafirma>02/06/2020 11:00:00</fechafirma></signatario><documento Id=\"d1\">Contrato</documento><anexo Id=\"d2\">Anexo</anexo></data>";
		static readonly X509Certificate2 Certificado;
		static Form ventana;

		// Almacén desechable en la carpeta de las pruebas (Mono lo busca bajo XDG_CONFIG_HOME), con el firmante de prueba y su clave, también como raíz de confianza
		static Pruebas()
		{
			string carpeta = AppDomain.CurrentDomain.BaseDirectory;
			string pfx = Path.Combine(carpeta, "firmante.pfx");
			string desechable = Path.Combine(carpeta, "almacen");

			// Removing any store left by an earlier run makes every run start from just the
			// imported signer.
			if (Directory.Exists(desechable))
			{
				Directory.Delete(desechable, true);
			}
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", desechable);

			// Imports the pfx with its private key into the My store, using the same password as
			// the load below.
			ProcessStartInfo certmgr = new ProcessStartInfo("certmgr", "-importKey -c -p prueba My \"" + pfx + "\"");
			certmgr.UseShellExecute = false;
			certmgr.RedirectStandardOutput = true;
			Process proceso = Process.Start(certmgr);
			// The redirected output is read to the end before waiting, so a full pipe cannot block
			// the child while this thread waits.
			proceso.StandardOutput.ReadToEnd();
			proceso.WaitForExit();

			Certificado = new X509Certificate2(pfx, "prueba");
			// Without a StoreName this opens My, the store the component offers in its selection
			// dialog.
			X509Store almacen = new X509Store(StoreLocation.CurrentUser);
			almacen.Open(OpenFlags.ReadWrite);
			almacen.Add(Certificado);
			almacen.Close();
			// Adding the self-signed signer to Root is what lets chain validation end in a trusted
			// root.
			almacen = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			almacen.Open(OpenFlags.ReadWrite);
			almacen.Add(Certificado);
			almacen.Close();
		}

		// Hace la llamada sin el firmante de prueba entre las raíces de confianza
		static string Sin_Raiz(Func<string> llamada)
		{
			X509Store confianza = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			confianza.Open(OpenFlags.ReadWrite);
			// The certificate is re-added in finally even if the call throws, so later tests still
			// see it as trusted.
			confianza.Remove(Certificado);

			try
			{
				return llamada();
			}
			finally
			{
				confianza.Add(Certificado);
				confianza.Close();
			}
		}

		// Responde con "respuesta" la primera ventana modal que abre la llamada y la deja en "ventana"
		static string Con_Ventana(Func<string> llamada, DialogResult respuesta = DialogResult.OK)
		{
			// A WinForms Timer ticks on this thread's message loop, and ShowDialog runs that loop,
			// so the tick fires while the modal dialog is open.
			Timer reloj = new Timer();
			reloj.Interval = 100;
			reloj.Tick += delegate
			{
				if (Application.OpenForms.Count > 0)
				{
					reloj.Stop();
					ventana = Application.OpenForms[0];
					// Setting DialogResult on a modal form closes it, and ShowDialog returns this
					// value to the component.
					ventana.DialogResult = respuesta;
				}
			};
			// Cleared first so that, if no dialog opens, a test sees null rather than a form from
			// an earlier test.
			ventana = null;
			reloj.Start();

			try
			{
				return llamada();
			}
			finally
			{
				reloj.Dispose();
			}
		}

		static string Firmar(string documento, string uris = "#d1", string correlativo = "1", string numero = "1", string tipo = "RDG", string run = "0", DialogResult respuesta = DialogResult.OK)
		{
			Firma_XML_VALRONO componente = new Firma_XML_VALRONO();
			// The helper's parameter order differs from Firmar_XML, which receives type, RUN,
			// URIs, correlative and signer count.
			return Con_Ventana(() => componente.Firmar_XML(documento, tipo, run, uris, correlativo, numero, "C"), respuesta);
		}

		[Fact]
		public void Firmar_XML_firma_y_Validar_Firma_acepta()
		{
			string firmado = Firmar(Documento);

			Assert.Equal("Almacén de Certificados", ventana.Text);
			Assert.Equal("DOK", new Firma_XML_VALRONO().Validar_Firma(firmado));
		}

		[Fact]
		public void Firmar_XML_ubica_dos_firmantes_en_orden()
		{
			// The inner call signs #d1 as signer 1 of 2; the outer call signs #d2 as signer 2 of 2
			// on that result.
			string firmado = Firmar(Firmar(Documento, numero: "2"), uris: "#d2", correlativo: "2", numero: "2");

			Assert.Contains("<Signature Id=\"0000000000|1|2\"", firmado);
			Assert.Contains("<Signature Id=\"0000000000|2|2\"", firmado);
			// The second signature carries the date of the second signatario, 02/06/2020 11:00:00,
			// inside Data2.
			Assert.Contains("<Object Id=\"Data2\"><Datos_Firma xmlns=\"\"><X509TimeStamp>02/06/2020 11:00:00</X509TimeStamp>", firmado);
			Assert.Equal("DOK", new Firma_XML_VALRONO().Validar_Firma(firmado));
		}

		[Fact]
		public void Validar_Firma_rechaza_documento_alterado_o_incompleto()
		{
			Firma_XML_VALRONO componente = new Firma_XML_VALRONO();
			string firmado = Firmar(Documento);

			// The same NODOK(1-0) is returned for changed content and, below, for a missing
			// trusted root, so the result does not tell these cases apart.
			Assert.Equal("NODOK(1-0)", componente.Validar_Firma(firmado.Replace(">Contrato<", ">Contrato alterado<")));
			// An extra empty Signature changes the signature count, which is reported by its own
			// message.
			Assert.Equal("NODOK(cantidad de firmas y certificados incorrecta)", componente.Validar_Firma(firmado.Replace("</data>", "<Signature /></data>")));
			Assert.Equal("NODOK(1-0)", Sin_Raiz(() => componente.Validar_Firma(firmado)));
		}

		[Fact]
		public void Mostrar_Certificado_muestra_el_del_firmante()
		{
			Firma_XML_VALRONO componente = new Firma_XML_VALRONO();
			string firmado = Firmar(Documento);

			Con_Ventana(() => { componente.Mostrar_Certificado(firmado, 1); return null; });
			Assert.Equal(Certificado.Subject, ventana.Text);

			Con_Ventana(() => { componente.Mostrar_Certificado(Documento, 1); return null; });
			// This window is a message box, not a certificate view, so its text is read by
			// reflection from the form's non-public msgbox_text field.
			Assert.Equal("-No se puede extraer el certificado desde el XML", ventana.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ventana));
		}

		[Fact]
		public void Display_muestra_el_certificado_en_Base64()
		{
			// Display receives the raw DER bytes of the certificate encoded in Base64.
			Con_Ventana(() => { new Firma_XML_VALRONO().Display(Convert.ToBase64String(Certificado.RawData)); return null; });

			Assert.Equal(Certificado.Subject, ventana.Text);
		}

		[Fact]
		public void Valida_Cadena_Confianza_exige_la_raiz_en_el_almacen()
		{
			Firma_XML_VALRONO componente = new Firma_XML_VALRONO();

			// The selection dialog is answered with OK, which keeps the first certificate listed
			// for the chain checks that follow.
			Con_Ventana(() => { componente.Obtener_Certificado(); return null; });
			// With the root removed the chain status is UntrustedRoot, and once it is restored the
			// same instance reports OK.
			Assert.Equal("UntrustedRoot", Sin_Raiz(componente.Valida_Cadena_Confianza));
			Assert.Equal("OK", componente.Valida_Cadena_Confianza());
		}

		[Fact]
		public void Hash_MD5_Archivo_se_verifica_solo_con_el_mismo_contenido()
		{
			Firma_XML_VALRONO componente = new Firma_XML_VALRONO();
			string archivo = Path.GetTempFileName();
			File.WriteAllText(archivo, "contenido");
			string hash = componente.Hash_MD5_Archivo(archivo);

			Assert.Equal("OK", componente.Verificar_Hash_MD5(archivo, hash));
			// Verificar_Hash_MD5 returns null rather than a failure text when the hash does not
			// match.
			Assert.Null(componente.Verificar_Hash_MD5(archivo, "00000000000000000000000000000000"));
			File.WriteAllText(archivo, "contenido cambiado");
			Assert.Null(componente.Verificar_Hash_MD5(archivo, hash));
			File.Delete(archivo);
		}

		[Fact]
		public void IObjectSafety_declara_seguro_para_scripts_y_datos()
		{
			IObjectSafety seguridad = new Firma_XML_VALRONO();
			Guid iid = Guid.Empty;
			int soportadas, habilitadas;

			Assert.Equal(0, seguridad.GetInterfaceSafetyOptions(ref iid, out soportadas, out habilitadas));
			// 3 is INTERFACESAFE_FOR_UNTRUSTED_CALLER combined with
			// INTERFACESAFE_FOR_UNTRUSTED_DATA.
			Assert.Equal(3, soportadas);
			Assert.Equal(3, habilitadas);
		}

		[Fact]
		public void Firmar_XML_exige_documento_con_fecha()
		{
			Assert.StartsWith("-El documento XML esta mal formado (", Firmar("<data>"));
			// A well-formed document without a timestamp fails before any dialog opens.
			Assert.Equal("-No se puede obtener la fecha actual del servidor (xml)", Firmar("<data />"));
			// Replace changes every copy of the date, both the timestamp and the first fechafirma,
			// so no date in the expected form remains.
			Assert.StartsWith("-No se puede obtener la fecha actual del servidor (e2-", Firmar(Documento.Replace("01-06-2020 10:00:00", "2020-06-01 10:00")));
		}

		[Fact]
		public void Firmar_XML_valida_los_parametros()
		{
			Assert.Equal("-Debe indicar si el tipo de certificado con el cual firmará es FDA o RDG", Firmar(Documento, tipo: ""));
			Assert.Equal("-Tipo de certificado debe ser FDA o RDG", Firmar(Documento, tipo: "XYZ"));
			Assert.Equal("-Falta el RUN del firmante", Firmar(Documento, run: ""));
			Assert.Equal("-RUN del signatario debe tener formato largo 10 sin puntos ni guiones anteponiendo 0 si es necesario", Firmar(Documento, run: "12345678901"));
			Assert.Equal("-Correlativo de firmante es incorrecto, debe ser un entero positivo", Firmar(Documento, correlativo: "uno"));
			Assert.Equal("-Correlativo de firmante es incorrecto, debe ser mayor a 0", Firmar(Documento, correlativo: "0"));
			Assert.Equal("-N° de firmantes es incorrecto, debe ser un entero positivo", Firmar(Documento, numero: "dos"));
			Assert.Equal("-N° de firmantes es incorrecto, debe ser mayor a 0", Firmar(Documento, numero: "0"));
			Assert.Equal("-Falta la referencia a firmar (URIs)", Firmar(Documento, uris: ""));
			// A lone "#" counts as having no reference.
			Assert.Equal("-Falta la referencia a firmar (URIs)", Firmar(Documento, uris: "#"));
		}

		[Fact]
		public void Firmar_XML_valida_el_certificado_elegido()
		{
			Assert.Equal("-El proceso de firma ha sido cancelado por el usuario", Firmar(Documento, respuesta: DialogResult.Cancel));
			Assert.Equal("-El tipo de certificado no corresponde, debe ser FDA(el tipo actual es RDG)", Firmar(Documento, tipo: "FDA"));
			Assert.Equal("-El RUN del firmante es diferente al del titular del certificado", Firmar(Documento, run: "123456789"));
			// Replacing every 2020 shifts all the document's dates, which shows that validity is
			// checked against the document's date and not the clock.
			Assert.Equal("-El certificado aún no esta vigente", Firmar(Documento.Replace("2020", "1949")));
			Assert.Equal("-El certificado ha expirado", Firmar(Documento.Replace("2020", "3000")));
			// EndsWith is used because the message carries text before this part.
			Assert.EndsWith("-Debe instalar el certificado raíz o intermedio (UntrustedRoot)", Sin_Raiz(() => Firmar(Documento)));
		}

		[Fact]
		public void Firmar_XML_respeta_las_firmas_existentes()
		{
			string uno_de_dos = Firmar(Documento, numero: "2");

			// Correlative 2 on an unsigned document, a repeated correlative 1, and signer counts
			// of 3 or 1 against the existing 2 all fail to match the signatures already present.
			Assert.EndsWith("-Los parametros de entrada no coinciden con los del XML (Signatures)", Firmar(Documento, uris: "#d2", correlativo: "2", numero: "2"));
			Assert.EndsWith("-Los parametros de entrada no coinciden con los del XML (Signatures)", Firmar(uno_de_dos, uris: "#d2", numero: "2"));
			Assert.EndsWith("-Los parametros de entrada no coinciden con los del XML (Signatures)", Firmar(uno_de_dos, uris: "#d2", correlativo: "2", numero: "3"));
			Assert.EndsWith("-Los parametros de entrada no coinciden con los del XML (Signatures)", Firmar(uno_de_dos, uris: "#d2", correlativo: "2", numero: "1"));
			// Signing #d1 again, even as correlative 2, is refused as the same signer on the same
			// content.
			Assert.EndsWith("-El contenido ya fue firmado por el mismo firmante", Firmar(uno_de_dos, correlativo: "2", numero: "2"));
		}
	}
}
