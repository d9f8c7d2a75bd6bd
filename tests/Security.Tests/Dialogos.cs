using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Security.Tests
{
    /// <summary>
    /// En Mono un MessageBox es un Form: mientras vive, este vigia anota el texto de cada cuadro abierto y lo cierra.
    /// </summary>
    public sealed class Dialogos : IDisposable
    {
        /// <summary>
        /// This reflects into a non-public Mono type and field. Where they do not exist, the static
        /// initializer throws and no Dialogos can be created.
        /// </summary>
        private static readonly FieldInfo Texto = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
            .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly List<string> mMensajes = new List<string>();
        private readonly Thread mVigia;
        private volatile bool mActivo = true;

        public Dialogos()
        {
            mVigia = new Thread(Vigila) { IsBackground = true };
            mVigia.Start();
        }

        public string[] Mensajes { get { lock (mMensajes) return mMensajes.ToArray(); } }

        private void Vigila()
        {
            while (mActivo)
            {
                Thread.Sleep(100);
                try
                {
                    // ToArray takes a snapshot, because closing a form changes OpenForms during
                    // the loop.
                    foreach (Form cuadro in Application.OpenForms.Cast<Form>().Where(f => f.GetType() == Texto.DeclaringType && f.Visible).ToArray())
                    {
                        // The text is recorded before Close. So by the time the modal Show returns
                        // on the UI thread, the message is already in the list.
                        lock (mMensajes) mMensajes.Add((string)Texto.GetValue(cuadro));
                        // Close must run on the thread that owns the form.
                        cuadro.Invoke(new Action(cuadro.Close));
                    }
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        public void Dispose()
        {
            mActivo = false;
            // This waits at most one more 100 ms pass before the thread ends.
            mVigia.Join();
        }
    }
}
