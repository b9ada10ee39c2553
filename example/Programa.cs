/*
 * Command-line driver for the component: args[0] names a public method, and the following
 * arguments, mostly paths to files whose text is read in, are passed to it. Returned strings are
 * printed, and an unmatched name does nothing.
 */
using System;
using System.IO;
using Firma_XML_VALRONO_v1;

// Hace la parte de la página que carga el componente: llama al método público nombrado en el primer argumento
class Programa
{
	/// <summary>
	/// The component opens WinForms dialogs, which need a single-threaded apartment.
	/// </summary>
	[STAThread]
	static void Main(string[] args)
	{
		Firma_XML_VALRONO componente = new Firma_XML_VALRONO();

		switch (args[0])
		{
			case "Firmar_XML":
				// After the document, args[2] to args[7] are passed in order; the tests use these
				// places for type, RUN, URIs, correlative and signer count.
				Console.WriteLine(componente.Firmar_XML(File.ReadAllText(args[1]), args[2], args[3], args[4], args[5], args[6], args[7]));
				break;
			case "Validar_Firma":
				Console.WriteLine(componente.Validar_Firma(File.ReadAllText(args[1])));
				break;
			case "Mostrar_Certificado":
				componente.Mostrar_Certificado(File.ReadAllText(args[1]), int.Parse(args[2]));
				break;
			case "Display":
				componente.Display(File.ReadAllText(args[1]));
				break;
			case "Valida_Cadena_Confianza":
				componente.Obtener_Certificado();
				Console.WriteLine(componente.Valida_Cadena_Confianza());
				break;
			case "Hash_MD5_Archivo":
				Console.WriteLine(componente.Hash_MD5_Archivo(args[1]));
				break;
			case "Verificar_Hash_MD5":
				Console.WriteLine(componente.Verificar_Hash_MD5(args[1], args[2]));
				break;
			case "GetInterfaceSafetyOptions":
				Guid iid = Guid.Empty;
				int soportadas, habilitadas;
				componente.GetInterfaceSafetyOptions(ref iid, out soportadas, out habilitadas);
				// Casting to the Flags enum prints member names, so a value of 3 shows both flags
				// separated by a comma.
				Console.WriteLine((ObjectSafetyOptions)soportadas + " / " + (ObjectSafetyOptions)habilitadas);
				break;
		}
	}
}
