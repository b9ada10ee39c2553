/*
 * Signs XML documents with a certificate the user picks from the current user's certificate store,
 * and checks the signatures afterwards. Firmar_XML validates its text inputs and reads a server
 * time from the XML. It then checks the chosen certificate's type, RUN, validity period, CRL entry
 * and trust chain before appending one enveloped XML-DSig Signature that references the requested
 * URIs plus an object carrying that time. The selected certificate and the parsed date are kept in
 * fields, so the extension helpers only work after Obtener_Certificado has run and the date has
 * been parsed. Each Signature gets an Id of the form RUN|correlativo|total, which later calls
 * split to enforce signer order and to detect repeated signing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;

using System.Security.Cryptography.X509Certificates;
using Mono.Security.X509;
using X509Store = System.Security.Cryptography.X509Certificates.X509Store;
using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;
using X509Chain = System.Security.Cryptography.X509Certificates.X509Chain;

namespace Firma_XML_VALRONO_v1
{
	/// <summary>
	/// Exposes the COM IObjectSafety interface alongside the signing methods. All intermediate
	/// results live in instance fields that each call overwrites, so calls on one instance share
	/// that state.
	/// </summary>
	public class Firma_XML_VALRONO : IObjectSafety
	{
		/// <summary>
		/// Both option flags are reported as supported and enabled; nothing ever changes this
		/// value.
		/// </summary>
		private ObjectSafetyOptions m_options = ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_DATA
		| ObjectSafetyOptions.INTERFACESAFE_FOR_UNTRUSTED_CALLER;

		/// <summary>
		/// Scratch values filled during Firmar_XML: the CRL URL and result, the chain status text,
		/// and the raw timestamp text read from the XML.
		/// </summary>
		string url_crl, retorno_crl, cadena, fechactual, fecha_servidor;
		/// <summary>
		/// Replaced by Obtener_Certificado; every extension reader below inspects this instance.
		/// </summary>
		X509Certificate2 certificado = new X509Certificate2();
		/// <summary>
		/// Without a store name this opens the current user's personal store.
		/// </summary>
		X509Store almacen = new X509Store(StoreLocation.CurrentUser);

		byte[] archivo_crl;
		/// <summary>
		/// Used only when parsing the server time with ParseExact in Firmar_XML.
		/// </summary>
		IFormatProvider culture = new CultureInfo("es-MX", true);
		/// <summary>
		/// Set by Firmar_XML from the XML timestamp and compared against the certificate's validity
		/// dates in Fecha_Vigencia_Certificado.
		/// </summary>
		DateTime fecha_hoy = new DateTime();

		/// <summary>
		/// Returns 0 and the same flag set as both supported and enabled, whatever interface id is
		/// passed.
		/// </summary>
		public long GetInterfaceSafetyOptions(ref Guid iid, out int pdwSupportedOptions, out int pdwEnabledOptions)
		{
			pdwSupportedOptions = (int)m_options;
			pdwEnabledOptions = (int)m_options;
			return 0;
		}

		/// <summary>
		/// Accepts any request and returns 0 without changing m_options.
		/// </summary>
		public long SetInterfaceSafetyOptions(ref Guid iid, int dwOptionSetMask, int dwEnabledOptions)
		{
			return 0;
		}

		/// <summary>
		/// Shows the selection dialog over the store's certificates and keeps the first chosen one;
		/// the store is closed even when selection fails.
		/// </summary>
		public void Obtener_Certificado()
		{
			try
			{
				almacen.Open(OpenFlags.ReadOnly);
				// If the user cancels, the returned collection is empty and indexing it throws,
				// which Firmar_XML reports as a cancelled signature.
				certificado = X509Certificate2UI.SelectFromCollection(almacen.Certificates, "Almacén de Certificados", "Seleccione el certificado que utilizará", X509SelectionFlag.SingleSelection)[0];
			}
			finally
			{
				almacen.Close();
			}
		}

		private string[] Obtener_RUT()
		{
			String[] RUT_arreglo = new String[2];
			String RUN_titular = null;
			String RUN_propietario = null;

			String valor_extension = null;

			RUN_titular = "";
			RUN_propietario = "";
			X509ExtensionEnumerator ExtensionEnumerador = certificado.Extensions.GetEnumerator();
			X509Extension Extension;

			while (ExtensionEnumerador.MoveNext())
			{
				Extension = ExtensionEnumerador.Current;
				valor_extension = Extension.Oid.Value;

				switch (valor_extension)
				{
					case "2.5.29.17":
						RUN_titular = RUTs_Certificado(Extension);
						break;

					case "2.5.29.18":
						RUN_propietario = RUTs_Certificado(Extension);
						break;
				}
			}
			// When an extension is absent its value stays empty, and Formatear_RUT turns that into
			// ten zeros.
			RUT_arreglo[0] = Formatear_RUT(RUN_titular);
			RUT_arreglo[1] = Formatear_RUT(RUN_propietario);

			return RUT_arreglo;
		}

		/// <summary>
		/// Strips hyphens and left-pads with zeros to ten characters; longer input is returned
		/// unchanged.
		/// </summary>
		private string Formatear_RUT(string RUT)
		{
			string cadena_completa = "";
			long ceros = 0;
			long suma = 0;
			RUT = RUT.Replace("-", "");
			cadena_completa = "";
			ceros = RUT.Length;

			// Example: "12345678-9" becomes "123456789" (length 9), so the loop runs once and
			// yields "0123456789"; an empty string runs ten times and yields "0000000000".
			for (suma = 1; suma <= 10 - ceros; suma++)
			{
				cadena_completa = "0" + cadena_completa;
			}

			cadena_completa = cadena_completa + RUT;
			return cadena_completa;
		}

		/// <summary>
		/// Reads a RUN out of the formatted text of an alternative-name extension by taking hex
		/// digits after the first '=' and turning each pair into one character.
		/// </summary>
		private String RUTs_Certificado(X509Extension extension)
		{
			String RUT = null;
			Char caracter_rut;
			String caracter = null;
			Int64 i;
			Int32 caracteres_a_procesar = 0;

			// Spaces are removed, the text after the first '=' is kept, and its first four
			// characters are skipped.
			String extension_ = extension.Format(false).Replace(" ", "");
			String[] valores = extension_.Split("=".ToCharArray());
			extension_ = valores[1].Substring(4);
			RUT = "";

			if (extension_.Contains(","))
			{
				String[] extension_split = null;
				extension_split = extension_.Split(",".ToCharArray());
				caracteres_a_procesar = extension_split[0].Length;
			}
			else
			{
				caracteres_a_procesar = extension_.Length;
			}

			// When the first comma-separated part has exactly 18 characters, "30" is prepended so
			// that 20 hex digits are available.
			if (caracteres_a_procesar == 18)
			{
				extension_ = "30" + extension_;
			}

			// Keeps exactly 20 hex digits. If fewer remain, Remove throws, and Firmar_XML reports
			// that the certificate cannot be read.
			extension_ = extension_.Remove(20, extension_.Length - 20);
			decimal Cantidad_Ciclos = (extension_.Length / 2);

			// Cantidad_Ciclos is 20 / 2 = 10, so i runs from 0 to 9. Each pass takes the leading
			// pair, parses it as hexadecimal, and appends the character with that code, giving a
			// 10-character RUN.
			for (i = 0; i <= Math.Round(Cantidad_Ciclos - 1); i++)
			{
				caracter = Left(extension_, 2);
				extension_ = Right(extension_, extension_.Length - 2);
				caracter_rut = Convert.ToChar(Convertir_Hex_a_Dec(caracter));
				RUT = RUT + caracter_rut;
			}

			return RUT;
		}

		public static string Left(string param, int largo)
		{
			string left = param.Substring(0, largo);
			return left;
		}

		public static string Right(string param, int largo)
		{
			//start at the index based on the lenght of the sting minus
			//the specified lenght and assign it a variable
			int start = param.Length - largo;
			//extract the characters
			string right = param.Substring(start, largo);
			return right;
		}

		private Int64 Convertir_Hex_a_Dec(string valor)
		{
			Int64 resultado;
			resultado = Int64.Parse(valor, System.Globalization.NumberStyles.HexNumber);
			return resultado;
		}

		/// <summary>
		/// Normalises text for comparison: lowercases it, replaces the five accented lowercase
		/// vowels with plain ones, removes spaces, then uppercases the result.
		/// </summary>
		private String Formatea(string valor)
		{
			String valor_salida = null;
			valor_salida = valor.ToLower();
			valor_salida = valor_salida.Replace("á", "a");
			valor_salida = valor_salida.Replace("é", "e");
			valor_salida = valor_salida.Replace("í", "i");
			valor_salida = valor_salida.Replace("ó", "o");
			valor_salida = valor_salida.Replace("ú", "u");
			valor_salida = valor_salida.Replace(" ", "");
			valor_salida = valor_salida.ToUpper();
			return valor_salida;
		}

		private String Obtener_Tipo_Certificado()
		{
			String resultado = null;
			String extension_valor = null;
			String extension_texto = null;
			String valor_texto = null;

			valor_texto = "";
			X509ExtensionEnumerator ExtensionEnumerador = certificado.Extensions.GetEnumerator();

			while (ExtensionEnumerador.MoveNext())
			{
				X509Extension Extension = ExtensionEnumerador.Current;
				extension_valor = Extension.Oid.Value;
				extension_texto = Extension.Format(false);

				// If several extensions share this OID, the last one read wins.
				if (extension_valor == "2.5.29.32")
				{
					valor_texto = Formatea(extension_texto);
				}
			}

			if (string.IsNullOrEmpty(valor_texto))
			{
				resultado = "DESCONOCIDO";
			}
			else
			{
				if (valor_texto.Contains("FIRMAELECTRONICAAVANZADA"))
				{
					resultado = "FDA";
				}
				else
				{
					resultado = "RDG";
				}
			}
			return resultado;
		}

		/// <summary>
		/// Checks that fecha_hoy falls inside the certificate's validity period. It returns "OK" or
		/// a message starting with "-", and any parse error is turned into such a message.
		/// </summary>
		private String Fecha_Vigencia_Certificado()
		{
			try
			{
				DateTime fecha_inicio = new DateTime();
				DateTime fecha_termino = new DateTime();

				// These strings are local-time text, parsed back with the current culture's rules.
				fecha_inicio = Convert.ToDateTime(certificado.GetEffectiveDateString());
				fecha_termino = Convert.ToDateTime(certificado.GetExpirationDateString());

				if (fecha_inicio <= fecha_hoy)
				{
					if (fecha_termino >= fecha_hoy)
					{
						return "OK";
					}
					else
					{
						return "-El certificado ha expirado";
					}
				}
				else
				{
					return "-El certificado aún no esta vigente";
				}
			}
			catch (Exception e)
			{
				return "-No se puede obtener la fecha actual del servidor (" + e.Message + ")";
			}
		}

		/// <summary>
		/// Takes a Base64 DER certificate and opens the standard certificate viewer on it.
		/// </summary>
		public void Display(string contenido)
		{
			byte[] rawdata = null;
			//Transformamos a formato DER para poder mostrarlo

			rawdata = Convert.FromBase64String(contenido);
			X509Certificate2 cert = new X509Certificate2(rawdata);
			X509Certificate2UI.DisplayCertificate(cert);
		}

		/// <summary>
		/// num_nodo_signature is 1-based: it selects the n-th X509Certificate element in document
		/// order.
		/// </summary>
		public void Mostrar_Certificado(string documento_xml, Int32 num_nodo_signature)
		{
			XmlDocument xmlDoc = new XmlDocument();
			String ValorCertificado_xml = null;

			try
			{
				xmlDoc.LoadXml(documento_xml);

				try // Extrae el certificado de un xml firmado
				{
					byte[] rawcert = null;

					// An out-of-range index gives a null node, and reading InnerText then throws;
					// the inner catch turns that into the extraction message.
					ValorCertificado_xml = xmlDoc.GetElementsByTagName("X509Certificate").Item(num_nodo_signature - 1).InnerText;
					rawcert = Convert.FromBase64String(ValorCertificado_xml);
					X509Certificate2 cert = new X509Certificate2(rawcert);
					X509Certificate2UI.DisplayCertificate(cert);
				}
				catch
				{
					MessageBox.Show("-No se puede extraer el certificado desde el XML");
				}
			}
			catch (Exception excep)
			{
				MessageBox.Show(excep.Message);
			}
		}

		private string Obtener_URL_CRL()
		{
			String url = "";
			X509ExtensionEnumerator ExtensionEnumerador = certificado.Extensions.GetEnumerator();

			while (ExtensionEnumerador.MoveNext())
			{
				X509Extension Extension = ExtensionEnumerador.Current;
	
				if (Extension.Oid.Value == "2.5.29.31")
				{
					url = Extension.Format(false);
				}
			}

			String[] url_split = url.Split("=".ToCharArray());
			url = url_split[1];
			return url;
		}

		/// <summary>
		/// Downloads the CRL from the certificate's distribution point, parses it with Mono's
		/// X509Crl, and compares each entry's serial with n_serie. Any failure becomes a message
		/// starting with "-Error".
		/// </summary>
		private string Validar_Certificado_CRL(String n_serie)
		{
			String resultado = "OK";
			try
			{
				url_crl = Obtener_URL_CRL();
				WebClient wc = new WebClient();
				wc.DownloadData(url_crl);
				archivo_crl = wc.DownloadData(url_crl);
				String numero_serie_crl = null;
				X509Crl crl_original = new X509Crl(archivo_crl);

				foreach (X509Crl.X509CrlEntry X in crl_original.Entries)
				{
					// Byte_a_String writes the entry's bytes in reverse order as hex; that text is
					// compared directly with certificado.SerialNumber.
					numero_serie_crl = Byte_a_String(X.SerialNumber);

					if (numero_serie_crl == n_serie)
					{
						resultado = "-El certificado esta revocado";
					}
				}
			}
			catch (Exception e)
			{
				resultado = "-Error al validar el certificado contra la CRL (" + e.Message.Replace("'", "") + ")";
			}
			return resultado;
		}

		/// <summary>
		/// Produces uppercase hex with the last byte first, because each byte is prepended.
		/// Example: {0x01, 0xAB} gives "AB01". An empty array returns null.
		/// </summary>
		private string Byte_a_String(byte[] arreglo)
		{
			String valor = null;

			for (int i = 0; i < arreglo.Length; i++)
			{
				valor = arreglo[i].ToString("X2") + valor;
			}
			return valor;
		}

		/// <summary>
		/// True for any text int.Parse accepts, negatives included. Null, empty or overflowing text
		/// gives false.
		/// </summary>
		private bool Es_Numerico(string valor)
		{
			try
			{
				int n = int.Parse(valor);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Returns the signed XML on success. Otherwise it returns the accumulated error text,
		/// where each message starts with "-". Input checks add to errores, and only when none
		/// failed does the certificate stage start. From then on, each failing check returns
		/// immediately.
		/// </summary>
		public string Firmar_XML(string documento, string tipo_certificado, string RUN_firmante, string URIs, string correlativo_firmante, string numero_firmantes, string tipo_firma)
		{
			XmlDocument doc;
			doc = new XmlDocument();
			Int32 errores = 0;
			String salida = "";

			try
			{
				//---------------- Carga el XML a Firmar
				try
				{
					doc.LoadXml(documento);
				}
				catch (Exception excep)
				{
					errores++;
					salida = salida + "-El documento XML esta mal formado (" + excep.Message + ")";
					return salida;
				}

				// The second signer takes its time from the second /data/signatario/fechafirma
				// node, and all others from /data/timestamp. Without the required node, Item(1)
				// gives null and the outer catch reports the exception.
				if (correlativo_firmante == "2")
				{
					XmlNodeList tiempof;
					tiempof = doc.SelectNodes("/data/signatario/fechafirma");
					fecha_servidor = tiempof.Item(1).InnerXml;
					fechactual = fecha_servidor;
				}
				else if (doc.SelectSingleNode("/data/timestamp") != null)
				{
					fecha_servidor = doc.SelectSingleNode("/data/timestamp").InnerText;
					fechactual = fecha_servidor;
				}
				else
				{
					errores++;
					salida += "-No se puede obtener la fecha actual del servidor (xml)";
					return salida;
				}

				try
				{
					// Formats are tried in order: day-first with '-', day-first with '/', then
					// month-first. A value valid in both orders is therefore read day-first.
					fecha_hoy = DateTime.ParseExact(fecha_servidor, "dd-MM-yyyy HH:mm:ss", culture);
				}
				catch
				{
					try
					{
						fecha_hoy = DateTime.ParseExact(fecha_servidor, "dd/MM/yyyy HH:mm:ss", culture);
					}
					catch
					{
						try
						{
							fecha_hoy = DateTime.ParseExact(fecha_servidor, "MM-dd-yyyy HH:mm:ss", culture);
						}
						catch
						{
							try
							{
								fecha_hoy = DateTime.ParseExact(fecha_servidor, "MM/dd/yyyy HH:mm:ss", culture);
							}
							catch (Exception e)
							{
								// A failure here counts as an input error, so signing never
								// starts, but the remaining checks still run and append their
								// messages.
								errores++;
								salida = salida + "-No se puede obtener la fecha actual del servidor (e2-" + e.Message + "--" + fecha_servidor + "--" + fechactual + ")";
							}
						}
					}
				}
				//---------------- Documento XML nulo

				if (string.IsNullOrEmpty(documento))
				{
					errores++;
					salida = salida + "-Falta el documento XML";
				}

				//---------------- Valida el tipo de certificado

				if (string.IsNullOrEmpty(tipo_certificado))
				{
					errores++;
					salida = salida + "-Debe indicar si el tipo de certificado con el cual firmará es FDA o RDG";
				}
				else if (tipo_certificado.ToUpper().CompareTo("FDA") != 0 &&
				tipo_certificado.ToUpper().CompareTo("RDG") != 0)
				{
					errores++;
					salida = salida + "-Tipo de certificado debe ser FDA o RDG";
				}

				//---------------- Valida el RUT del firmante

				if (string.IsNullOrEmpty(RUN_firmante))
				{
					errores++;
					salida = salida + "-Falta el RUN del firmante";
				}
				else
				{
					// The RUN is padded before the length check. Input with nine digits and a
					// hyphen passes, while eleven or more digits fail.
					RUN_firmante = Formatear_RUT(RUN_firmante);

					if (RUN_firmante.Length != 10)
					{
						errores++;
						salida = salida + "-RUN del signatario debe tener formato largo 10 sin puntos ni guiones anteponiendo 0 si es necesario";
					}
				}

				//---------------- Valida el correlativo del firmante

				if (!Es_Numerico(correlativo_firmante))
				{
					errores++;
					salida = salida + "-Correlativo de firmante es incorrecto, debe ser un entero positivo";
				}
				else if (int.Parse(correlativo_firmante) < 1)
				{
					errores++;
					salida = salida + "-Correlativo de firmante es incorrecto, debe ser mayor a 0";
				}

				//---------------- Valida el número de firmantes

				if (!Es_Numerico(numero_firmantes))
				{
					errores++;
					salida = salida + "-N° de firmantes es incorrecto, debe ser un entero positivo";
				}
				else if (int.Parse(numero_firmantes) < 1)
				{
					errores++;
					salida = salida + "-N° de firmantes es incorrecto, debe ser mayor a 0";
				}
				//---------------- Valida el conjunto de URIs

				if (string.IsNullOrEmpty(URIs) || URIs == "#")
				{
					errores++;
					salida = salida + "-Falta la referencia a firmar (URIs)";
				}

				//---------------- Si todo es correcto comienza a firmar

				if (errores == 0)
				{
					try
					{
						Obtener_Certificado();
					}
					catch
					{
						salida += "-El proceso de firma ha sido cancelado por el usuario";
						return salida;
					}

					//---------------- Obtiene los datos del certificado

					String numero_serie_certificado;
					String[] Run_arreglo;

					String tipo_certificado_;
					String Run_titular;
					String Run_propietario;

					try
					{
						numero_serie_certificado = certificado.SerialNumber;
						Run_arreglo = Obtener_RUT();
						tipo_certificado_ = Obtener_Tipo_Certificado();
						Run_titular = Run_arreglo[0];
						Run_propietario = Run_arreglo[1];
					}
					catch (Exception e)
					{
						salida = salida + "-No se puede leer el certificado (" + e.Message + ")";
						return salida;
					}

					// Case-sensitive comparison against FDA, RDG or DESCONOCIDO. The caller's
					// value must match exactly, and the padded RUN must equal the holder RUN from
					// the Subject Alternative Name.
					if (tipo_certificado != tipo_certificado_)
					{
						salida = salida + "-El tipo de certificado no corresponde, debe ser " + tipo_certificado + "(el tipo actual es " + tipo_certificado_ + ")";
						return salida;
					}
					else if (RUN_firmante != Run_titular)
					{
						salida = salida + "-El RUN del firmante es diferente al del titular del certificado";
						return salida;
					}

					//---------------- Valida la vigencia del certificado

					try
					{
						String coderror = null;
						coderror = Fecha_Vigencia_Certificado();

						if (coderror != "OK")
						{
							salida += coderror;
							return salida;
						}

						// Revocation is checked by CRL serial match. Only a revoked result stops
						// here. Other CRL errors are appended and signing continues, but a
						// successful signature returns the document, so that text is not returned.
						retorno_crl = Validar_Certificado_CRL(numero_serie_certificado);

						if (retorno_crl != "OK")
						{
							salida = salida + retorno_crl;

							if (retorno_crl == "-El certificado esta revocado")
							{
								return salida;
							}
						}
					}
					catch (Exception e)
					{
						salida = salida + "-Error al validar el certificado contra CRL (" + e.Message.Replace("'", "") + ")";
					}

					//---------------- Comienza a firmar

					SignedXml signedXml;
					signedXml = new SignedXml(doc);

					try
					{
						// Reading the private key can throw when the key's hardware token is not
						// available.
						signedXml.SigningKey = certificado.PrivateKey;
					}
					catch (Exception e)
					{
						salida = salida + "-El Token no esta conectado al puerto USB (" + e.Message.Replace("\r\n", "") + ")";
						return salida;
					}

					try
					{
						// Any status other than "OK" from the chain build stops the signature.
						cadena = Valida_Cadena_Confianza();

						if (cadena != "OK")
						{
							salida = salida + "-Debe instalar el certificado raíz o intermedio (" + cadena + ")";
							return salida;
						}
					}
					catch (Exception e)
					{
						salida += e.Message;
						return salida;
					}

					//---------------- Verifica si la firma actual está bien ubicada en el contexto de las firmas existentes
					// O sea que la cantidad de firmas coincida segun numero_firmantes y si es mayor a 1 que cada firma tenga
					// la posición correlativa correcta segun el numero_firmante

					if (Verifica_Xml_Signatures(doc, correlativo_firmante, numero_firmantes) == false)
					{
						salida += "-Los parametros de entrada no coinciden con los del XML (Signatures)";
						return salida;
					}

					//---------------- Verifica que la URI asociada no este firmada por el mismo firmante

					if (Valida_URI(doc, URIs, RUN_firmante, tipo_firma) == true)
					{
						salida += "-El contenido ya fue firmado por el mismo firmante";
						return salida;
					}

					//---------------- Construye el nodo con el sellado de tiempo y lo agrega al nodo <object>

					// Construcción del nodo

					XmlDocument xmlPropFirma;
					XmlNode nodoXObject;
					XmlNode nodoxsignatureProperty;

					xmlPropFirma = new XmlDocument();

					// Builds a separate document
					// <Datos_Firma><X509TimeStamp>time</X509TimeStamp></Datos_Firma> whose nodes
					// become the signed Object.
					nodoXObject = xmlPropFirma.CreateNode(XmlNodeType.Element, "", "Datos_Firma", "");
					xmlPropFirma.AppendChild(nodoXObject);

					nodoxsignatureProperty = xmlPropFirma.CreateNode(XmlNodeType.Element, "", "X509TimeStamp", "");
					nodoxsignatureProperty.InnerText = fechactual;
					xmlPropFirma.SelectSingleNode("Datos_Firma").AppendChild(nodoxsignatureProperty);

					System.Security.Cryptography.Xml.DataObject Object;
					Object = new System.Security.Cryptography.Xml.DataObject();
					Object.Data = xmlPropFirma.ChildNodes;

					// The Object Id must match the "#Data"/"#Data2" reference added later, or the
					// signature cannot resolve that reference.
					if (correlativo_firmante == "2")
					{
						Object.Id = "Data2";
					}
					else
					{
						Object.Id = "Data";
					}

					signedXml.AddObject(Object);

					//---------------- Construye la referencia, lo asocia a una firma específica y agrega la referencia

					XmlDsigEnvelopedSignatureTransform env;
					Reference reference;
					KeyInfo keyInfo;
					String[] Arreglo_URIs;
					Int32 total_URIs;
					Reference[] arreglo_referencias;
					Int32 cont;

					env = new XmlDsigEnvelopedSignatureTransform();
					reference = new Reference();
					keyInfo = new KeyInfo();
					// Requested URIs are comma-separated. Each one becomes a Reference with the
					// enveloped-signature transform, so the new Signature is left out of its own
					// digest.
					Arreglo_URIs = URIs.Split(",".ToCharArray());
					total_URIs = Arreglo_URIs.Length;
					arreglo_referencias = new Reference[total_URIs];

					// Only tipo_firma "C" and "E" add the URI references. Any other value leaves
					// just the Object reference.
					switch (tipo_firma)
					{
						case "C":
							for (cont = 0; cont <= total_URIs - 1; cont++)
							{
								arreglo_referencias[cont] = new Reference();
								arreglo_referencias[cont].Uri = Arreglo_URIs[cont];
								arreglo_referencias[cont].AddTransform(env);
								signedXml.AddReference(arreglo_referencias[cont]);
							}
							break;
						case "E":
							URIs = URI_Id_Signature(doc) + URIs;
							for (cont = 0; cont <= total_URIs - 1; cont++)
							{
								arreglo_referencias[cont] = new Reference();
								arreglo_referencias[cont].Uri = Arreglo_URIs[cont];
								arreglo_referencias[cont].AddTransform(env);
								signedXml.AddReference(arreglo_referencias[cont]);
							}
							break;
					}

					if (correlativo_firmante == "2")
					{
						reference.Uri = "#Data2";
					}
					else
					{
						reference.Uri = "#Data";
					}

					reference.AddTransform(env);
					signedXml.AddReference(reference);

					// Construcción del KeyInfo

					KeyInfoX509Data keyInfoData;
					keyInfoData = new KeyInfoX509Data(certificado);
					keyInfo.AddClause(keyInfoData);
					signedXml.KeyInfo = keyInfo;

					// Computa la firma

					try
					{
						// Digests every reference and signs SignedInfo with the key assigned
						// above.
						signedXml.ComputeSignature();
					}
					catch (Exception e)
					{
						salida = salida + "-Error al intentar firmar (" + e.Message.Replace("\r", "").Replace("\n", "") + ")";
						return salida;
					}

					// Le pone un identificador único a la Firma

					signedXml.Signature.Id = RUN_firmante + "|" + correlativo_firmante + "|" + numero_firmantes;

					// Se pasa a Xml para agregar el sellado del tiempo y la liga a los recibos

					XmlElement xmlDigitalSignature;
					// The Id set just above sits on the Signature element, outside SignedInfo, so
					// it does not alter the computed value. GetXml emits it as the Id attribute
					// that Verifica_Xml_Signatures and Valida_URI later split on '|'.
					xmlDigitalSignature = signedXml.GetXml();

					//---------------- Agrega el Signature al Documento Xml
					doc.DocumentElement.AppendChild(doc.ImportNode(xmlDigitalSignature, true));

					//---------------- Retorna el documento firmado
					return doc.InnerXml;
				}
				else
				{
					return salida;
				}
			}
			catch (Exception e)
			{
				return salida + "-(" + e.Message + ")";
			}
		}

		/// <summary>
		/// Returns "DOK" when every Signature verifies. Otherwise it returns "NODOK(...)", or the
		/// exception message if loading or checking throws.
		/// </summary>
		public string Validar_Firma(string xml_firmado)
		{
			XmlDocument Validador;
			Validador = new XmlDocument();
			Validador.PreserveWhitespace = true;

			String valor;
			Boolean retorno_firma = false;
			String resultado;

			Int32 cant_nodos_certificado = 0;
			Int32 cant_nodos_signature = 0;

			try
			{
				Validador.LoadXml(xml_firmado);
				SignedXml signedXml_ = new SignedXml(Validador);

				// Contar la cantidad de nodos de firmas y certificados, si no es la misma es porq viene alterado

				cant_nodos_certificado = Validador.GetElementsByTagName("X509Certificate").Count;
				// Tag names are matched without namespace, so every element with these local names
				// in any part of the document is counted.
				cant_nodos_signature = Validador.GetElementsByTagName("Signature").Count;

				if (cant_nodos_certificado == cant_nodos_signature)
				{
					XmlNodeList nodeList_;
					nodeList_ = Validador.GetElementsByTagName("Signature");
					Int32 total_firmas = nodeList_.Count;
					Int32 contador = 0;
					Int32 contador_retorno = 0;

					// The i-th X509Certificate is paired with the i-th Signature in document
					// order; the check relies on each signature carrying exactly one certificate.
					for (contador = 0; contador <= total_firmas - 1; contador++) // Obtener todos los certificados del xml
					{
						valor = Validador.GetElementsByTagName("X509Certificate").Item(contador).InnerText;
						X509Certificate2 cert2 = new X509Certificate2(System.Convert.FromBase64String(valor));

						// Cargar la firma en el objeto SignedXML y validarla
	
						signedXml_.LoadXml((XmlElement)nodeList_[contador]);
						// With verifySignatureOnly false, the certificate itself is validated as
						// well as the signature value.
						retorno_firma = signedXml_.CheckSignature(cert2, false);

						if (retorno_firma)
						{
							contador_retorno++;
						}
						cert2 = null;
					}

					if (total_firmas == contador_retorno)
					{
						resultado = "DOK";
					}
					else
					{
						// Example: three signatures with two valid give "NODOK(3-2)".
						resultado = "NODOK(" + total_firmas.ToString() + "-" +  contador_retorno.ToString() + ")";
					}
				}
				else
				{
					resultado = "NODOK(cantidad de firmas y certificados incorrecta)";
				}
				return resultado;
			}
			catch (Exception Exep)
			{
				return Exep.Message;
			}
		}

		/// <summary>
		/// Builds the chain of the selected certificate with an online revocation check on the end
		/// certificate only, allowing 30 seconds for downloads. It returns "OK" or the name of the
		/// first chain status flag.
		/// </summary>
		public string Valida_Cadena_Confianza()
		{
			String salida = "OK";

			// Verifica si la cadena de confianza del certificado utilizado es válida
			X509Chain cadena = new X509Chain();
			// only check the last certificate in the chain
			cadena.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
			// online check for revocation (CRL are published on HTTP)
			cadena.ChainPolicy.RevocationMode = X509RevocationMode.Online;
			// allow for a long retrieval time - 30 seconds
			cadena.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 30);
			cadena.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

			// build the chain and look at the results
			cadena.Build(certificado);

			// Any status entry, including a revocation lookup that could not complete, makes the
			// result differ from "OK".
			if (cadena.ChainStatus.Length > 0)
			{
				salida = cadena.ChainStatus[0].Status.ToString();
				return salida;
			}
			else
			{
				return salida;
			}
		}

		/// <summary>
		/// Hashes the UTF-16 little-endian bytes of the text with MD5. The hex comes from
		/// Byte_a_String, so the digest bytes appear last-first. Null or empty input returns null.
		/// </summary>
		private String Hash_MD5(string contenido)
		{
			String retorno = null;

			if (!string.IsNullOrEmpty(contenido))
			{
				UnicodeEncoding ByteConverter;
				byte[] Bytes;
				MD5CryptoServiceProvider md5Hasher;
				byte[] HashedDataBytes;

				ByteConverter = new UnicodeEncoding();
				Bytes = ByteConverter.GetBytes(contenido);
				md5Hasher = new MD5CryptoServiceProvider();
				HashedDataBytes = md5Hasher.ComputeHash(Bytes);
				retorno = Byte_a_String(HashedDataBytes);
			}
			return retorno;
		}

		/// <summary>
		/// Returns the whole file as text, or null when the file does not exist.
		/// </summary>
		private String Cargar_Archivo(string archivo)
		{
			String contenido = null;

			if (System.IO.File.Exists(archivo))
			{
				FileStream objeto_Fichero;
				StreamReader objeto_StreamReader;

				objeto_Fichero = new FileStream(archivo, FileMode.Open, FileAccess.Read);
				objeto_StreamReader = new StreamReader(objeto_Fichero);

				contenido = objeto_StreamReader.ReadToEnd();

				objeto_Fichero.Close();
				objeto_Fichero.Dispose();
				objeto_StreamReader.Close();
				objeto_StreamReader.Dispose();
			}
			return contenido;
		}

		/// <summary>
		/// Returns the MD5 text of the file's contents: null for a missing file, empty when reading
		/// or hashing throws.
		/// </summary>
		public String Hash_MD5_Archivo(string nombre_archivo)
		{
			try
			{
				String contenido_archivo = null;

				contenido_archivo = Cargar_Archivo(nombre_archivo);
				return Hash_MD5(contenido_archivo);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Returns "OK" when the freshly computed hash text equals hash_archivo, otherwise null.
		/// </summary>
		private String Comparar_MD5(string contenido, string hash_archivo)
		{
			String salida = null;
			String Hash_Documento = null;
			Hash_Documento = Hash_MD5(contenido);

			if (hash_archivo == Hash_Documento)
			{
				salida = "OK";
			}
			return salida;
		}

		/// <summary>
		/// Hashes the file exactly as Hash_MD5_Archivo does and compares the result. It returns
		/// "OK", null on mismatch, or empty when an exception occurs.
		/// </summary>
		public String Verificar_Hash_MD5(string nombre_archivo, string hash_archivo)
		{
			try
			{
				String contenido_archivo = null;

				contenido_archivo = Cargar_Archivo(nombre_archivo);
				return Comparar_MD5(contenido_archivo, hash_archivo);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Counts elements by tag name, returning 0 if the lookup throws.
		/// </summary>
		private Int32 Contabiliza_Nodo(XmlDocument Xml_Firmado, String nodo)
		{
			try
			{
				XmlNodeList nodeList_;
				nodeList_ = Xml_Firmado.GetElementsByTagName(nodo);
				return nodeList_.Count;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// Decides whether the new signature fits the existing ones, using the
		/// RUN|correlativo|total Id of each Signature. Any parse failure gives false.
		/// </summary>
		private bool Verifica_Xml_Signatures(XmlDocument documento_xml, string correlativo_firmante, string numero_firmantes)
		{
			try
			{
				Int32 total_firmas_segun_recibidas = int.Parse(numero_firmantes);
				Int32 correlativo_actual = int.Parse(correlativo_firmante);

				XmlNodeList nodeList_;
				nodeList_ = documento_xml.GetElementsByTagName("Signature");
				Int32 total_firmas_actuales = nodeList_.Count;

				String valor = null;
				String[] valores = null;

				Int32 total_firmas_segun_actuales = 0;
				Int32 correlativo_nodo = 0;
				Int32 resultado = 0;
				Int32 contador = 0;

				// Rejected outright when the document already holds as many signatures as
				// numero_firmantes, or more.
				if (total_firmas_actuales < total_firmas_segun_recibidas)
				{
					if (total_firmas_actuales > 0)
					{
						for (contador = 0; contador <= total_firmas_actuales - 1; contador++)
						{
							// Reads the Signature's first attribute, expected to be the Id written
							// by Firmar_XML.
							valor = nodeList_.Item(contador).Attributes.Item(0).Value;
							valores = valor.Split("|".ToCharArray());
							correlativo_nodo = Convert.ToInt32(valores[1]);
							total_firmas_segun_actuales = Convert.ToInt32(valores[2]);
							valores = null;

							if (correlativo_actual == 0)
							{
								if (total_firmas_segun_recibidas != total_firmas_segun_actuales)
								{
									resultado = resultado + 1;
								}
							}
							else
							{
								// Each existing signature must declare the same total and a
								// different position. Example: total 2, existing Id "R|1|2",
								// current correlativo 2 gives no mismatch, so the result is true.
								if (total_firmas_segun_recibidas != total_firmas_segun_actuales || correlativo_actual == correlativo_nodo)
								{
									resultado = resultado + 1;
								}
							}
						}
					}
					else if (total_firmas_actuales == 0 && correlativo_actual > 1)
					{
						// With no signatures yet, only correlativo 1 is accepted.
						resultado = resultado + 1;
					}
				}
				else
				{
					resultado = resultado + 1;
				}

				if (resultado == 0)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Returns true when some existing Signature already references every requested URI. For
		/// "C" only signatures whose Id starts with this RUN count, and for "E" all signatures
		/// count. Any exception also returns true, which stops signing.
		/// </summary>
		private bool Valida_URI(XmlDocument Xml_Entrada, String URI, String RUT_firmante, String tipo_firma)
		{
			bool retorno = false;
			try
			{
				Int32 total_finales = 0;
				String RUT_nodo = null;
				Int32 total_references_firmas = 0;
				String valor_comparacion = null;
				Int32 total_firmas = Contabiliza_Nodo(Xml_Entrada, "Signature");
				XmlNodeList nodeList_firmas = Xml_Entrada.GetElementsByTagName("Signature");

				String[] URIs_originales = null;
				URIs_originales = URI.Split(",".ToCharArray());
				Int32 Total_URIs = URIs_originales.Length;

				foreach (XmlNode X in nodeList_firmas)
				{
					// The RUN is the part of the Id before the first '|'.
					RUT_nodo = X.Attributes.GetNamedItem("Id").Value.Split("|".ToCharArray()).GetValue(0).ToString();

					switch (tipo_firma)
					{
						case "C":

							if (RUT_nodo == RUT_firmante)
							{
								total_references_firmas = X.FirstChild.ChildNodes.Count;

								// Children of the first child, SignedInfo, are read from index 2
								// onward, skipping CanonicalizationMethod and SignatureMethod.
								// Each is treated as a Reference with a URI. Example: requested
								// "#a,#b" and references #a, #b, #Data give 2 matches, so the
								// result is true.
								for (int i = 2; i <= total_references_firmas - 1; i++)
								{
									valor_comparacion = X.FirstChild.ChildNodes[i].Attributes.GetNamedItem("URI").Value;

									for (int j = 0; j <= URIs_originales.Length - 1; j++)
									{
										if (URIs_originales[j] == valor_comparacion)
										{
											total_finales = total_finales + 1;
										}
									}
								}
							}
							break;
						case "E":

							total_references_firmas = X.FirstChild.ChildNodes.Count;

							for (int i = 2; i <= total_references_firmas - 1; i++)
							{
								valor_comparacion = X.FirstChild.ChildNodes[i].Attributes.GetNamedItem("URI").Value;

								for (int j = 0; j <= URIs_originales.Length - 1; j++)
								{
									if (URIs_originales[j] == valor_comparacion)
									{
										total_finales = total_finales + 1;
									}
								}
							}
							break;
					}

					// The match count is reset for each signature, so all URIs must be found
					// within a single Signature.
					if (total_finales == URIs_originales.Length)
					{
						retorno = true;
						break;
					}
					total_finales = 0;
				}

				if (Total_URIs == 0)
				{
					retorno = false;
				}
			}
			catch
			{
				retorno = true;
			}
			return retorno;
		}

		/// <summary>
		/// Builds "#Id1,#Id2," from the Id of every Signature in document order, or returns an
		/// empty string if any Signature lacks an Id.
		/// </summary>
		private string URI_Id_Signature(XmlDocument Xml_Entrada)
		{
			string salida = "";
			try
			{
				XmlNodeList nodeList_firmas = Xml_Entrada.GetElementsByTagName("Signature");

				foreach (XmlNode X in nodeList_firmas)
				{
					salida = salida + '#' + X.Attributes.GetNamedItem("Id").Value + ',';
				}
			}
			catch
			{
				salida = "";
			}
			return salida;
		}
	}
}
