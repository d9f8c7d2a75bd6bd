// Servidor simulado: hace las veces de los servidores que el programa nombra y que aqui no se pueden
// alcanzar: el sitio de certificados (http://diariooficial.gob.mx/certificadosSAT/), el OCSP
// (http://www.sat.gob.mx/ocsp) y los servidores de estampado de tiempo (TSA). Mono manda cada
// WebRequest por http_proxy/https_proxy, asi que este servidor recibe peticiones de proxy (URL
// absoluta en la linea de peticion) y las atiende todas por la ruta, sin importar el host.
// Uso: mono ServidorSimulado.exe [puerto=8089] [carpetaDatos=<carpeta del proyecto>/datos]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ServidorSimulado
{
    public class Peticion
    {
        public string Metodo, Ruta;
        public Dictionary<string, string> Encabezados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Cuerpo = new byte[0];
        public string Encabezado(string nombre) { string v; return Encabezados.TryGetValue(nombre, out v) ? v : ""; }
    }

    public class Respuesta
    {
        public int Codigo;
        public string Tipo;
        public byte[] Cuerpo;
        public Respuesta(int codigo, string tipo, byte[] cuerpo) { Codigo = codigo; Tipo = tipo; Cuerpo = cuerpo; }
        public Respuesta(int codigo, string texto) : this(codigo, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(texto)) { }
    }

    public static class Programa
    {
        public static int Main(string[] args)
        {
            int puerto = args.Length > 0 ? int.Parse(args[0]) : 8089;
            string datos = Path.GetFullPath(args.Length > 1 ? args[1]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "datos"));
            var servicios = new Servicios(Pki.Cargar(datos));
            var escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            Console.WriteLine("Servidor simulado en http://127.0.0.1:{0}/ con datos en {1}", puerto, datos);
            while (true)
            {
                TcpClient cliente = escucha.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Atender(cliente, servicios));
            }
        }

        static void Atender(TcpClient cliente, Servicios servicios)
        {
            using (cliente)
            using (NetworkStream red = cliente.GetStream())
            {
                try
                {
                    red.ReadTimeout = 30000;
                    Peticion p = Leer(red);
                    if (p == null) return;
                    Respuesta r;
                    try { r = servicios.Atender(p); }
                    catch (Exception ex) { r = new Respuesta(500, ex.Message); }
                    Console.WriteLine("{0} {1} -> {2}", p.Metodo, p.Ruta, r.Codigo);
                    // Sin Content-Length (el cuerpo acaba al cerrar): con el, Mono no libera la conexion de un POST
                    // cuya respuesta no se cierra, y la tercera peticion al host espera sin fin.
                    string cabeza = string.Format("HTTP/1.1 {0} {1}\r\nDate: {2:R}\r\nContent-Type: {3}\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n",
                        r.Codigo, Razon(r.Codigo), DateTime.UtcNow, r.Tipo);
                    byte[] b = Encoding.ASCII.GetBytes(cabeza);
                    red.Write(b, 0, b.Length);
                    if (p.Metodo != "HEAD") red.Write(r.Cuerpo, 0, r.Cuerpo.Length);
                    red.Flush();
                    cliente.Client.Shutdown(SocketShutdown.Send);
                }
                catch (Exception ex) { Console.WriteLine("Error: " + ex.Message); }
            }
        }

        /// <summary>
        /// Any status other than 200, 403 or 404 gets the phrase Internal Server Error here, unlike
        /// HTTP/1.1, where each status has its own reason phrase (400 is Bad Request, for example).
        /// </summary>
        static string Razon(int codigo)
        {
            return codigo == 200 ? "OK" : codigo == 403 ? "Forbidden" : codigo == 404 ? "Not Found" : "Internal Server Error";
        }

        static string Linea(Stream s)
        {
            var sb = new StringBuilder();
            int c;
            while ((c = s.ReadByte()) >= 0 && c != '\n') if (c != '\r') sb.Append((char)c);
            return c < 0 && sb.Length == 0 ? null : sb.ToString();
        }

        static byte[] LeerBytes(Stream s, int n)
        {
            var b = new byte[n];
            for (int leidos = 0, k; leidos < n; leidos += k)
                if ((k = s.Read(b, leidos, n - leidos)) <= 0) throw new EndOfStreamException();
            return b;
        }

        static Peticion Leer(NetworkStream red)
        {
            string primera = Linea(red);
            // An empty first line ends the request with no response here, unlike HTTP/1.1 servers,
            // which are asked to skip an empty line sent before the request line.
            if (string.IsNullOrEmpty(primera)) return null;
            string[] partes = primera.Split(' ');
            var p = new Peticion { Metodo = partes[0].ToUpperInvariant(), Ruta = partes.Length > 1 ? partes[1] : "/" };
            for (string l; !string.IsNullOrEmpty(l = Linea(red));)
            {
                int i = l.IndexOf(':');
                if (i > 0) p.Encabezados[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
            }
            if (p.Encabezado("Expect").ToLowerInvariant().Contains("100-continue"))
            {
                byte[] sigue = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                red.Write(sigue, 0, sigue.Length);
            }
            if (p.Encabezado("Transfer-Encoding").ToLowerInvariant().Contains("chunked"))
            {
                var ms = new MemoryStream();
                for (int n; (n = Convert.ToInt32(Linea(red).Split(';')[0].Trim(), 16)) > 0; Linea(red))
                    ms.Write(LeerBytes(red, n), 0, n);
                while (!string.IsNullOrEmpty(Linea(red))) { }
                p.Cuerpo = ms.ToArray();
            }
            else if (p.Encabezado("Content-Length") != "")
                p.Cuerpo = LeerBytes(red, int.Parse(p.Encabezado("Content-Length")));
            return p;
        }
    }
}
