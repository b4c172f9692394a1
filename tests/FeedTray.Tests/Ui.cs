using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FeedTray.Tests
{
    /// <summary>
    /// Runs every test on one UI thread that pumps messages between tests, so that the controls
    /// of all tests can be reached from download threads; starts the web stand-in as the proxy.
    /// </summary>
    public static class Ui
    {
        private static readonly Control _marshal;

        static Ui()
        {
            int port = WebStandIn.Program.Start(0, Path.Combine(Path.GetDirectoryName(typeof(Ui).Assembly.Location), "data"));
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
            // The thread must not touch this class's static fields while this constructor runs.
            ManualResetEvent ready = new ManualResetEvent(false);
            Control marshal = null;
            Thread thread = new Thread(delegate ()
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                while (true)
                {
                    Application.Run();
                    // After Application.Exit (the Exit test) Mono leaves a plain context on the
                    // thread; controls made later need the Windows Forms one, as in a program.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                }
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            _marshal = marshal;
        }

        public static void Run(Action test)
        {
            Exception failure = null;
            _marshal.Invoke((MethodInvoker)delegate
            {
                try { test(); }
                catch (Exception e) { failure = e; }
            });
            if (failure != null)
                throw new TargetInvocationException(failure.Message, failure);
        }

        /// <summary>
        /// Pumps messages until the condition holds; fails after 20 seconds.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Pumps messages for the given time.
        /// </summary>
        public static void Pump(int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            WaitFor(() => DateTime.Now > end);
        }

        /// <summary>
        /// Answers the next modal dialog of type T, once it is shown, with the given action.
        /// </summary>
        public static void Answer<T>(Action<T> answer) where T : Form
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                    if (form is T && form.Modal && form.Visible)
                    {
                        timer.Dispose();
                        answer((T)form);
                        return;
                    }
            };
            timer.Start();
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(owner);
        }

        /// <summary>
        /// Writes a feed file into a fresh temporary folder and returns its file:// address.
        /// </summary>
        public static Uri FeedFile(string content)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, content);
            return new Uri(path);
        }

        public static string Rss(string channel)
        {
            return "<?xml version=\"1.0\"?><rss version=\"2.0\" xmlns:wfw=\"http://wellformedweb.org/CommentAPI/\"><channel>" + channel + "</channel></rss>";
        }
    }
}
