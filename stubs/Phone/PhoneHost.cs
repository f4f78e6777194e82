// Stand-in for the phone: creates the app on its UI thread, raises Launching, opens the manifest's start
// page, then takes one command a line from standard input (taps, keys, waits) and prints the screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Phone
{
    public class PhoneHost
    {
        readonly System.Windows.Threading.Dispatcher ui = Deployment.Current.Dispatcher;
        public bool Exited { get; private set; }

        public static void Main(string[] args)
        {
            var host = new PhoneHost();
            host.Launch();
            Console.Write(host.Screen());
            string line;
            while (!host.Exited && (line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) continue;
                Console.WriteLine("> " + line);
                Console.Write(host.Run(line));
            }
        }

        static PhoneApplicationFrame Frame { get { return PhoneApplicationFrame.Current; } }
        static PhoneApplicationPage Page { get { return Frame == null ? null : Frame.Content as PhoneApplicationPage; } }

        public void Launch()
        {
            var asm = Assembly.Load("Movie Downloader");
            ui.Invoke(() =>
            {
                Activator.CreateInstance(asm.GetTypes().First(t => t.IsSubclassOf(typeof(Application))));
                PhoneApplicationService.Current.Raise("Launching");
                using (var s = asm.GetManifestResourceStream("Properties/WMAppManifest.xml"))
                {
                    var task = XDocument.Load(s).Descendants("DefaultTask").First();
                    Frame.Navigate(new Uri("/" + task.Attribute("NavigationPage").Value, UriKind.Relative));
                }
            });
            ui.Invoke(() => { });
        }

        /// <summary>Runs one command on the UI thread, lets the work it queued run, and returns the screen.</summary>
        public string Run(string command)
        {
            var w = command.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                if (w[0] == "wait") Thread.Sleep(TimeSpan.FromSeconds(double.Parse(w[1], CultureInfo.InvariantCulture)));
                else if (w[0] == "quit") Exited = true;
                else ui.Invoke(() => Execute(w));
            }
            catch (Exception e)
            {
                return "error: " + e.Message + "\n";
            }
            ui.Invoke(() => { });
            if (Application.Current.Terminated) Exited = true;
            return Exited ? "[the app has closed]\n" : Screen();
        }

        void Execute(string[] w)
        {
            var page = Page;
            page.UpdateBindings();
            switch (w[0])
            {
                case "screen": break;
                case "tap":
                    FrameworkElement scope = page;
                    string name = w[1];
                    if (w.Length > 2)
                    {
                        scope = ((ItemsControl)page.FindName(w[1])).Container(int.Parse(w[2]));
                        name = w.Length > 3 ? w[3] : null;
                    }
                    Find(scope, name).Touch(null);
                    break;
                case "select": ((ListBox)page.FindName(w[1])).SelectedIndex = int.Parse(w[2]); break;
                case "button":
                case "menu":
                    int n = int.Parse(w[1]);
                    var items = page.ApplicationBar == null ? null : w[0] == "button" ? page.ApplicationBar.Buttons : page.ApplicationBar.MenuItems;
                    if (items == null || n >= items.Count) throw new InvalidOperationException("the page has no " + w[0] + " " + n);
                    var item = (ApplicationBarMenuItem)items[n];
                    // A disabled button does nothing on the phone.
                    if (!item.IsEnabled) throw new InvalidOperationException(w[0] + " " + n + " is disabled");
                    item.PerformClick();
                    break;
                case "slide":
                    var slider = (Slider)page.FindName(w[1]);
                    slider.Touch(() => slider.Value = double.Parse(w[2], CultureInfo.InvariantCulture));
                    break;
                case "back": Exited = !Frame.BackKey(); break;
                case "obscure": Frame.Obscure(true); break;
                case "unobscure": Frame.Obscure(false); break;
                case "start": Frame.Deactivate(); break;
                case "resume": Frame.Activate(); break;
                case "music": Microsoft.Xna.Framework.Media.MediaPlayer.State = Microsoft.Xna.Framework.Media.MediaState.Playing; break;
                case "answer": MessageBox.NextAnswer = w[1] == "cancel" ? MessageBoxResult.Cancel : MessageBoxResult.OK; break;
                case "link":
                    // A tap on the first link of the shown web page whose text holds the words given.
                    var browser = page.Descendants().OfType<WebBrowser>().First(b => b.IsShown);
                    string text = string.Join(" ", w.Skip(1)).Replace("'", "\\'");
                    string href = (string)browser.InvokeScript("eval", "(function(){var l=document.getElementsByTagName('a');for(var i=0;i<l.length;i++)if(l[i].textContent.indexOf('" + text + "')>=0)return l[i].href;return null;})()");
                    if (href == null) throw new InvalidOperationException("no link '" + text + "'");
                    browser.Navigate(new Uri(href));
                    break;
                default: throw new InvalidOperationException("unknown command " + w[0]);
            }
        }

        /// <summary>The element of that x:Name, or the element whose ManipulationCompleted handler has that name.</summary>
        static FrameworkElement Find(FrameworkElement scope, string name)
        {
            if (name == null) return scope;
            var found = scope.FindName(name) as FrameworkElement
                ?? new[] { scope }.Concat(scope.Descendants()).FirstOrDefault(e => e.HasTapHandler(name));
            if (found == null) throw new InvalidOperationException("nothing named " + name);
            return found;
        }

        public string Screen()
        {
            var sb = new StringBuilder();
            ui.Invoke(() =>
            {
                var page = Page;
                if (page == null) { sb.AppendLine("[no page]"); return; }
                page.UpdateBindings();
                sb.AppendLine("[" + page.GetType().Name + "]");
                foreach (var e in page.Descendants().Where(e => e.IsShown))
                {
                    var list = e as ItemsControl;
                    if (list != null)
                    {
                        var items = list.ItemList;
                        sb.AppendLine("  " + e.Name + ": " + items.Count + " items");
                        for (int i = 0; i < items.Count; i++)
                        {
                            var c = list.Container(i);
                            var texts = c == null ? new string[0] : new[] { c }.Concat(c.Descendants()).OfType<TextBlock>().Select(t => t.Text);
                            sb.AppendLine("    [" + i + "] " + string.Join(" | ", texts) + (c != null && c.Tag != null ? "  (tag=" + c.Tag + ")" : "")
                                + (c is Panel && ((Panel)c).Background != null ? "  (" + ((Panel)c).Background + ")" : ""));
                        }
                    }
                    else if (e.Name != null || e is TextBlock)
                        sb.AppendLine("  " + (e.Name ?? "text") + " " + e.Describe());
                }
                if (page.ApplicationBar != null)
                {
                    int i = 0;
                    foreach (ApplicationBarMenuItem b in page.ApplicationBar.Buttons) sb.AppendLine("  button " + i++ + ": " + b.Text + (b.IsEnabled ? "" : " (disabled)"));
                    i = 0;
                    foreach (ApplicationBarMenuItem m in page.ApplicationBar.MenuItems) sb.AppendLine("  menu " + i++ + ": " + m.Text);
                }
            });
            lock (MessageBox.Shown)
            {
                foreach (var m in MessageBox.Shown) sb.AppendLine("  message: " + m);
                MessageBox.Shown.Clear();
            }
            return sb.ToString();
        }
    }
}
