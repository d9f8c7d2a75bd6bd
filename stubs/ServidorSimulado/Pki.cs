// Servidor simulado (stand-in de los servidores de certificados, OCSP y TSA que el programa nombra):
// la PKI de prueba. Si la carpeta de datos no la tiene (falta revocados.txt, que se escribe al final),
// la genera aqui mismo; nunca se descarga, y una PKI completa nunca se sobrescribe:
//   sitio/AC_Simulada.cer             AC emisora (DER); su Subject termina en "Responsable: Servicio Simulado"
//   sitio/Root/AC_Raiz_Simulada.cer   AC raiz (DER; Subject termina en "Responsable: AC Raiz Simulada")
//   claves/<nombre>.key               llave PKCS#8 (DER, sin cifrar) de cada AC de sitio/ y sitio/Root/
//   claves/tsa.cer, claves/tsa.key    certificado (uso extendido timeStamping, critico) y llave de la TSA
//   efirma/<nombre>.cer|.key|.txt     e.firmas "valida", "caducada" y "revocada": certificado DER, llave
//                                     PKCS#8 cifrada (EncryptedPrivateKeyInfo, DER) y su contrasena
//   revocados.txt                     numeros de serie (hexadecimal) revocados, uno por linea
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;

namespace ServidorSimulado
{
    public class Pki
    {
        public const string Responsable = "Servicio Simulado";
        static readonly SecureRandom Azar = new SecureRandom();

        public string Datos, Sitio, Raiz;
        public Dictionary<X509Certificate, AsymmetricKeyParameter> Autoridades = new Dictionary<X509Certificate, AsymmetricKeyParameter>();
        public X509Certificate CerTsa;
        public AsymmetricKeyParameter LlaveTsa;

        public static Pki Cargar(string datos)
        {
            var pki = new Pki { Datos = datos, Sitio = Path.Combine(datos, "sitio"), Raiz = Path.Combine(datos, "sitio", "Root") };
            string claves = Path.Combine(datos, "claves");
            if (!File.Exists(Path.Combine(datos, "revocados.txt"))) Generar(datos);
            foreach (string cer in Directory.GetFiles(pki.Sitio, "*.cer").Concat(Directory.GetFiles(pki.Raiz, "*.cer")))
            {
                string llave = Path.Combine(claves, Path.GetFileNameWithoutExtension(cer) + ".key");
                if (File.Exists(llave))
                    pki.Autoridades[new X509CertificateParser().ReadCertificate(File.ReadAllBytes(cer))] = PrivateKeyFactory.CreateKey(File.ReadAllBytes(llave));
            }
            pki.CerTsa = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(claves, "tsa.cer")));
            pki.LlaveTsa = PrivateKeyFactory.CreateKey(File.ReadAllBytes(Path.Combine(claves, "tsa.key")));
            return pki;
        }

        /// <summary>Numeros de serie revocados, leidos del archivo en cada consulta.</summary>
        public bool Revocado(BigInteger serie)
        {
            // Unlike a CA's records, only serial numbers are kept, with no revocation date or
            // reason. Blank lines and lines starting with # are skipped, and any other line must
            // parse as hexadecimal.
            string archivo = Path.Combine(Datos, "revocados.txt");
            return File.Exists(archivo) && File.ReadAllLines(archivo).Any(l => l.Trim().Length > 0 && !l.StartsWith("#")
                && new BigInteger(l.Trim(), 16).Equals(serie));
        }

        static void Generar(string datos)
        {
            Console.WriteLine("Generando la PKI de prueba en " + datos);
            string sitio = Path.Combine(datos, "sitio"), raiz = Path.Combine(sitio, "Root"), claves = Path.Combine(datos, "claves"), efirma = Path.Combine(datos, "efirma");
            foreach (string d in new[] { raiz, claves, efirma }) Directory.CreateDirectory(d);
            DateTime hoy = DateTime.UtcNow.Date;

            var kRaiz = Llaves();
            var cRaiz = Certificado("C=MX,O=Servidor Simulado,OU=Pruebas,CN=AC Raiz Simulada,1.2.840.113549.1.9.2=Responsable: AC Raiz Simulada",
                kRaiz.Public, null, kRaiz.Private, hoy.AddDays(-1), hoy.AddYears(20), 1, KeyUsage.KeyCertSign | KeyUsage.CrlSign, null);
            var kAc = Llaves();
            var cAc = Certificado("C=MX,O=Servidor Simulado,OU=Pruebas,CN=AC Simulada,1.2.840.113549.1.9.2=Responsable: " + Responsable,
                kAc.Public, cRaiz, kRaiz.Private, hoy.AddDays(-1), hoy.AddYears(15), 0, KeyUsage.KeyCertSign | KeyUsage.CrlSign | KeyUsage.DigitalSignature, null);
            Guardar(Path.Combine(raiz, "AC_Raiz_Simulada.cer"), cRaiz.GetEncoded());
            Guardar(Path.Combine(claves, "AC_Raiz_Simulada.key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(kRaiz.Private).GetDerEncoded());
            Guardar(Path.Combine(sitio, "AC_Simulada.cer"), cAc.GetEncoded());
            Guardar(Path.Combine(claves, "AC_Simulada.key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(kAc.Private).GetDerEncoded());

            var kTsa = Llaves();
            var cTsa = Certificado("C=MX,O=Servidor Simulado,OU=Pruebas,CN=TSA Simulada", kTsa.Public, cAc, kAc.Private,
                hoy.AddDays(-1), hoy.AddYears(10), -1, KeyUsage.DigitalSignature | KeyUsage.NonRepudiation, KeyPurposeID.id_kp_timeStamping);
            Guardar(Path.Combine(claves, "tsa.cer"), cTsa.GetEncoded());
            Guardar(Path.Combine(claves, "tsa.key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(kTsa.Private).GetDerEncoded());

            var revocados = new List<string> { "# Numeros de serie (hexadecimal) que el OCSP simulado responde como revocados" };
            foreach (string nombre in new[] { "valida", "caducada", "revocada" })
            {
                var k = Llaves();
                bool caducada = nombre == "caducada";
                var c = Certificado("C=MX,O=Contribuyente de Prueba,CN=Persona " + nombre + " Simulada,SERIALNUMBER=XAXX010101000",
                    k.Public, cAc, kAc.Private, caducada ? hoy.AddYears(-4) : hoy.AddDays(-1), caducada ? hoy.AddYears(-1) : hoy.AddYears(4),
                    -1, KeyUsage.DigitalSignature | KeyUsage.NonRepudiation, null);
                string clave = "Clave" + char.ToUpperInvariant(nombre[0]) + nombre.Substring(1) + "123";
                byte[] sal = new byte[8];
                Azar.NextBytes(sal);
                var cifrada = EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(Org.BouncyCastle.Asn1.Nist.NistObjectIdentifiers.IdAes256Cbc,
                    PkcsObjectIdentifiers.IdHmacWithSha256, clave.ToCharArray(), sal, 2048, Azar, k.Private);
                Guardar(Path.Combine(efirma, nombre + ".cer"), c.GetEncoded());
                Guardar(Path.Combine(efirma, nombre + ".key"), cifrada.GetDerEncoded());
                File.WriteAllText(Path.Combine(efirma, nombre + ".txt"), clave);
                if (nombre == "revocada") revocados.Add(c.SerialNumber.ToString(16));
            }
            File.WriteAllLines(Path.Combine(datos, "revocados.txt"), revocados);
        }

        static AsymmetricCipherKeyPair Llaves()
        {
            var g = new RsaKeyPairGenerator();
            g.Init(new KeyGenerationParameters(Azar, 2048));
            return g.GenerateKeyPair();
        }

        /// <summary>Certificado X.509 v3; sin emisor es autofirmado. ruta &gt;= 0: AC con esa longitud de ruta.</summary>
        static X509Certificate Certificado(string sujeto, AsymmetricKeyParameter publica, X509Certificate emisor, AsymmetricKeyParameter llaveEmisor,
            DateTime desde, DateTime hasta, int ruta, int uso, KeyPurposeID proposito)
        {
            var g = new X509V3CertificateGenerator();
            var nombre = new X509Name(sujeto);
            g.SetSerialNumber(new BigInteger(63, Azar).Add(BigInteger.One));
            g.SetSubjectDN(nombre);
            g.SetIssuerDN(emisor == null ? nombre : emisor.SubjectDN);
            g.SetNotBefore(desde);
            g.SetNotAfter(hasta);
            g.SetPublicKey(publica);
            g.AddExtension(X509Extensions.BasicConstraints, true, ruta >= 0 ? new BasicConstraints(ruta) : new BasicConstraints(false));
            g.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(uso));
            g.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(publica));
            if (emisor != null)
                g.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(emisor));
            if (proposito != null)
                g.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(proposito));
            return g.Generate(new Asn1SignatureFactory("SHA256WithRSA", llaveEmisor, Azar));
        }

        static void Guardar(string ruta, byte[] contenido) { File.WriteAllBytes(ruta, contenido); }
    }
}
