// The Android stand-in's screen (a renderer's minimal job): pages marked platform-enabled and sent Appearing, the shown
// page as numbered text, toasts, intents, dialogs, alerts and action sheets answered from Answers or the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Android.App;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Android.Host
{
    public static class Screen
    {
        class Popup { public string Text; public string[] Choices; public Func<string, bool> Answer; public object Source; }
        class Target { public Element El; public Cell Cell; public int Group = -1, Index; }

        public static readonly List<string> Toasts = new List<string>(), Dialogs = new List<string>(), Intents = new List<string>(), Log = new List<string>();
        /// <summary>Answers for the next action sheet / alert / prompt / sign-in / dialog: a choice's text or number; "" cancels.</summary>
        public static readonly Queue<string> Answers = new Queue<string>();
        static readonly List<Popup> pending = new List<Popup>();
        static readonly List<ProgressDialog> progress = new List<ProgressDialog>();
        static readonly List<Target> targets = new List<Target>();
        static readonly ConditionalWeakTable<ListView, HashSet<object>> appeared = new ConditionalWeakTable<ListView, HashSet<object>>();
        static readonly object subscriber = new object();
        static List<Page> shown = new List<Page>();
        internal static TextReader In;
        internal static TextWriter Out;
        internal static volatile bool Asking;

        /// <summary>The shown progress dialog's message (null when none is shown).</summary>
        public static string Progress { get { lock (progress) return progress.LastOrDefault()?.message; } }
        /// <summary>The popup waiting for an answer (null when none).</summary>
        public static string Pending { get { lock (pending) return pending.LastOrDefault() is Popup p ? PopupText(p) : null; } }
        internal static bool HasPending { get { lock (pending) return pending.Count > 0; } }
        internal static bool Waiting => HasPending || Asking;

        public static Page CurrentPage
        {
            get
            {
                var main = Xamarin.Forms.Application.Current?.MainPage;
                if (main == null) return null;
                var p = main.Navigation.ModalStack.LastOrDefault() ?? main;
                while (true)
                {
                    if (p is FlyoutPage f) p = f.IsPresented ? f.Flyout : f.Detail;
                    else if (p is NavigationPage n && n.CurrentPage != null) p = n.CurrentPage;
                    else if (p is MultiPage<Page> m && m.CurrentPage != null) p = m.CurrentPage;
                    else return p;
                }
            }
        }

        internal static void Print(string text)
        {
            lock (Log) Log.Add(text);
            Out?.WriteLine(text);
        }

        internal static void Reset()
        {
            lock (Log) { Log.Clear(); Toasts.Clear(); Dialogs.Clear(); Intents.Clear(); }
            lock (pending) pending.Clear();
            lock (progress) progress.Clear();
            shown = new List<Page>();
        }

        internal static void ShowToast(string text) { lock (Log) Toasts.Add(text); Print("Toast: " + text); }
        internal static void ShowIntent(Android.Content.Intent intent) { lock (Log) Intents.Add(intent.ToString()); Print("Intent: " + intent); }

        internal static bool TakeAnswer(out string answer)
        {
            lock (Answers) { answer = Answers.Count > 0 ? Answers.Dequeue() : null; return answer != null; }
        }

        static string PopupText(Popup p) => p.Text + (p.Choices == null ? "" : "  " + string.Join("  ", p.Choices.Select((c, i) => (i + 1) + ") " + c)));

        static void Show(Popup p)
        {
            lock (Log) Dialogs.Add(PopupText(p));
            Print("Popup: " + PopupText(p));
            lock (pending) pending.Add(p);
            if (TakeAnswer(out var a)) Answer(a);
        }

        /// <summary>Answers the top popup waiting for an answer (on the main loop). False when none takes it.</summary>
        public static bool Answer(string text)
        {
            if (Host.Loop != null && !Host.Loop.OnLoop) return Host.Run(() => Answer(text));
            Popup p;
            lock (pending) p = pending.LastOrDefault();
            if (p == null) return false;
            int n = -1;
            var choice = p.Choices == null ? text : text == "" ? "" : int.TryParse(text, out n) && n >= 1 && n <= p.Choices.Length ? p.Choices[n - 1]
                : p.Choices.FirstOrDefault(c => string.Equals(c, text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (choice == null) { Print("'" + text + "' is not one of the choices"); return false; }
            lock (pending) pending.Remove(p);
            Print("Answer: " + (choice == "" ? "(cancel)" : choice));
            if (!p.Answer(choice)) { lock (pending) pending.Add(p); return false; }
            return true;
        }

        /// <summary>Asks the screen for a text (Answers, else the console, else ""). Hook for device stand-ins such as a media picker.</summary>
        public static string Ask(string prompt)
        {
            if (TakeAnswer(out var a)) { Print(prompt + ": " + a); return a; }
            if (In == null) { Print(prompt + ": (no answer)"); return ""; }
            Asking = true;
            try { Out.Write(prompt + ": "); Out.Flush(); var line = In.ReadLine() ?? ""; lock (Log) Log.Add(prompt + ": " + line); return line; }
            finally { Asking = false; }
        }

        internal static void Ask(string prompt, Action<string> answer) => Show(new Popup { Text = prompt, Answer = s => { answer(s); return true; } });

        internal static void ShowDialog(Dialog d)
        {
            if (d is ProgressDialog pd)
            {
                lock (progress) progress.Add(pd);
                Print("Progress: " + pd.Text);
                return;
            }
            var names = d.buttons.Select(b => b.text).ToArray();
            Show(new Popup
            {
                Source = d, Text = "Dialog: " + d.title + ": " + d.message, Choices = names,
                Answer = s =>
                {
                    if (s == "") { if (d.cancelable) d.Cancel(); return d.cancelable; }
                    d.Click(Array.IndexOf(names, s));
                    return true;
                }
            });
        }

        internal static void HideDialog(Dialog d)
        {
            if (d is ProgressDialog pd) { lock (progress) progress.Remove(pd); Print("Progress hidden"); }
            else lock (pending) pending.RemoveAll(p => p.Source == d);
        }

        internal static void DialogChanged(Dialog d) { if (d is ProgressDialog pd) lock (Log) Log.Add("Progress: " + pd.Text); }

        internal static void Subscribe()
        {
            Unsubscribe();
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, a) => Show(new Popup
            {
                Text = "Alert: " + a.Title + ": " + a.Message, Choices = new[] { a.Accept, a.Cancel }.Where(c => !string.IsNullOrEmpty(c)).ToArray(),
                Answer = s => { a.SetResult(s != "" && s == a.Accept); return true; }
            }));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, a) => Show(new Popup
            {
                Text = "Action sheet: " + a.Title, Choices = a.Buttons.Concat(new[] { a.Destruction, a.Cancel }).Where(c => !string.IsNullOrEmpty(c)).ToArray(),
                Answer = s => { a.SetResult(s == "" ? a.Cancel : s); return true; }
            }));
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, a) => Show(new Popup
            {
                Text = "Prompt: " + a.Title + ": " + a.Message + (string.IsNullOrEmpty(a.InitialValue) ? "" : " [" + a.InitialValue + "]"),
                Answer = s => { a.SetResult(s == "" || s == a.Cancel ? null : s); return true; }
            }));
        }

        internal static void Unsubscribe()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName);
        }

        // After the loop's work: every page of the app is platform-enabled, the shown ones get Appearing, the hidden ones Disappearing.
        internal static void Sync()
        {
            var main = Xamarin.Forms.Application.Current?.MainPage;
            var all = new List<Page>();
            if (main != null) { All(main, all); foreach (var m in main.Navigation.ModalStack) All(m, all); }
            foreach (var p in all) if (!p.IsPlatformEnabled) p.IsPlatformEnabled = true;
            if (!(Host.CurrentActivity is Xamarin.Forms.Platform.Android.FormsApplicationActivity)) return;
            var now = new List<Page>();
            if (main != null) Chain(main.Navigation.ModalStack.LastOrDefault() ?? main, now);
            var old = shown;
            shown = now;
            foreach (var p in old.Where(p => !now.Contains(p))) p.SendDisappearing();
            foreach (var p in now.Where(p => !old.Contains(p))) p.SendAppearing();
        }

        static IEnumerable<Page> Children(Page p) => p is FlyoutPage f ? new[] { f.Flyout, f.Detail } : p is NavigationPage n ? n.Navigation.NavigationStack
            : p is MultiPage<Page> m ? m.Children : Enumerable.Empty<Page>();

        static void All(Page p, List<Page> list) { if (p == null || list.Contains(p)) return; list.Add(p); foreach (var c in Children(p)) All(c, list); }

        static void Chain(Page p, List<Page> list)
        {
            if (p == null) return;
            list.Add(p);
            if (p is FlyoutPage f) { Chain(f.Flyout, list); Chain(f.Detail, list); }
            else if (p is NavigationPage n) Chain(n.CurrentPage, list);
            else if (p is MultiPage<Page> m) Chain(m.CurrentPage, list);
        }

        /// <summary>The screen as text: the activity, the page's title and numbered views, toolbar items, progress and popups.</summary>
        public static string Render() => Host.Loop == null ? "(not running)" : Host.Run(Build);

        static string Build()
        {
            var sb = new StringBuilder();
            targets.Clear();
            var act = Host.CurrentActivity;
            var page = CurrentPage;
            if (act == null) sb.AppendLine("(no activity)");
            else if (!(act is Xamarin.Forms.Platform.Android.FormsApplicationActivity) || page == null) sb.AppendLine("== " + act.Title + " ==");
            else
            {
                var nav = page.Parent as NavigationPage;
                sb.AppendLine("== " + (string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title) + (nav != null && nav.Navigation.NavigationStack.Count > 1 ? " (back: " + nav.Navigation.NavigationStack.Count + " deep)" : "") + " ==");
                foreach (var c in page.LogicalChildren) Walk(sb, c, 0, false);
                foreach (var t in page.ToolbarItems.Concat(nav?.ToolbarItems ?? Enumerable.Empty<ToolbarItem>())) Add(sb, 0, new Target { El = t }, "Toolbar: [" + t.Text + "]");
            }
            lock (progress) foreach (var p in progress) sb.AppendLine("Progress: " + p.Text);
            lock (pending) foreach (var p in pending) sb.AppendLine("Popup: " + PopupText(p));
            return sb.ToString().TrimEnd();
        }

        static void Add(StringBuilder sb, int depth, Target t, string text)
        {
            targets.Add(t);
            sb.Append(' ', depth * 2).Append(targets.Count).Append(". ").AppendLine(text);
        }

        static bool Tappable(Element e) => e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();
        static BindableProperty CheckedProperty(Element e) => e.GetType().GetField("CheckedProperty", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)?.GetValue(null) as BindableProperty;
        static string Src(ImageSource s) => s is FileImageSource f ? f.File : s is UriImageSource u ? u.Uri?.ToString() : s != null ? "(image)" : "";
        static string Texts(Element e) => string.Join(" | ", Descend(e).Select(x => x is Label l ? l.Text ?? l.FormattedText?.ToString() : x is Button b ? b.Text : null).Where(s => !string.IsNullOrEmpty(s)));
        static IEnumerable<Element> Descend(Element e)
        {
            if (e is VisualElement v && !v.IsVisible) yield break;
            yield return e;
            foreach (var c in e.LogicalChildren) foreach (var d in Descend(c)) yield return d;
        }

        static void Walk(StringBuilder sb, Element e, int depth, bool inRow)
        {
            if (e is VisualElement ve && !ve.IsVisible) return;
            var t = new Target { El = e };
            string tap = Tappable(e) ? " (tap)" : "";
            var chk = CheckedProperty(e);
            switch (e)
            {
                case ListView lv: Rows(sb, lv, depth); return;
                case TableView tv: Table(sb, tv, depth); return;
                case Label l: if (!inRow || tap != "") Add(sb, depth, t, "Label: " + (l.Text ?? l.FormattedText?.ToString()) + tap); return;
                case Button b: Add(sb, depth, t, "[" + b.Text + "]"); return;
                case ImageButton ib: Add(sb, depth, t, "[image " + Src(ib.Source) + "]"); return;
                case Entry en: Add(sb, depth, t, "Entry: \"" + en.Text + "\"" + (string.IsNullOrEmpty(en.Placeholder) ? "" : " (" + en.Placeholder + ")")); return;
                case InputView iv: Add(sb, depth, t, iv.GetType().Name + ": \"" + iv.Text + "\""); return;
                case Switch s: Add(sb, depth, t, "Switch: " + (s.IsToggled ? "on" : "off")); return;
                case CheckBox c: Add(sb, depth, t, "[" + (c.IsChecked ? "x" : " ") + "]"); return;
                case Picker p: Add(sb, depth, t, "Picker " + p.Title + ": " + (p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "(none)") + " {" + string.Join(" | ", p.Items) + "}"); return;
                case DatePicker dp: Add(sb, depth, t, "Date: " + dp.Date.ToString("yyyy-MM-dd")); return;
                case TimePicker tp: Add(sb, depth, t, "Time: " + tp.Time); return;
                case Image im: if (!inRow || tap != "") Add(sb, depth, t, "Image: " + Src(im.Source) + tap); return;
                case WebView w: Add(sb, depth, t, "WebView: " + ((w.Source as UrlWebViewSource)?.Url ?? "(html)")); return;
                case ActivityIndicator ai: if (ai.IsRunning) sb.Append(' ', depth * 2).AppendLine("(busy)"); return;
                case ProgressBar pb: sb.Append(' ', depth * 2).AppendLine("Progress bar: " + (int)(pb.Progress * 100) + "%"); return;
            }
            if (chk != null) { Add(sb, depth, t, "[" + ((bool)e.GetValue(chk) ? "x" : " ") + "] " + Texts(e)); return; }
            if (tap != "") Add(sb, depth, t, "(tap) " + Texts(e));
            else if (e.LogicalChildren.Count == 0 && e is View && !inRow && !(e is Layout)) Add(sb, depth, t, "<" + e.GetType().Name + ">");
            foreach (var c in e.LogicalChildren) Walk(sb, c, depth + (tap != "" ? 1 : 0), inRow);
        }

        static string CellText(Cell c) => c switch
        {
            TextCell tc => tc.Text + (string.IsNullOrEmpty(tc.Detail) ? "" : " - " + tc.Detail),
            SwitchCell sc => sc.Text + ": " + (sc.On ? "on" : "off"),
            EntryCell ec => ec.Label + ": \"" + ec.Text + "\"",
            ViewCell vc => vc.View == null ? "" : Texts(vc.View) is var s && s != "" ? s : string.Join(" | ", Descend(vc.View).OfType<Image>().Select(i => Src(i.Source))),
            _ => c.GetType().Name,
        };

        static void Rows(StringBuilder sb, ListView lv, int depth)
        {
            if (lv.Header is View h) Walk(sb, h, depth, false);
            var til = (ITemplatedItemsList<Cell>)lv.TemplatedItems;
            var seen = appeared.GetOrCreateValue(lv);
            var fresh = new List<Cell>();
            void Row(Cell cell, int g, int i)
            {
                Add(sb, depth, new Target { El = lv, Cell = cell, Group = g, Index = i }, "row: " + CellText(cell));
                if (cell is ViewCell vc && vc.View != null) Walk(sb, vc.View, depth + 1, true);
                if (seen.Add(cell.BindingContext ?? cell)) fresh.Add(cell);
            }
            if (lv.IsGroupingEnabled)
                for (int g = 0; g < til.Count; g++)
                {
                    var grp = til.GetGroup(g);
                    sb.Append(' ', depth * 2).AppendLine("-- " + CellText(til[g]));
                    for (int i = 0; i < grp.Count; i++) Row(grp[i], g, i);
                }
            else for (int i = 0; i < til.Count; i++) Row(til[i], -1, i);
            if (lv.Footer is View f) Walk(sb, f, depth, false);
            // In this stub every row of the list is written out. The first time this ListView
            // shows an item, that item is sent CellAppearing, whereas an Android ListView builds
            // rows only as they scroll into view. The sends are posted to the loop, so they run
            // after this text is built.
            if (fresh.Count > 0) Host.Loop.Post(() => { foreach (var c in fresh) lv.SendCellAppearing(c); });
        }

        static void Table(StringBuilder sb, TableView tv, int depth)
        {
            foreach (var section in tv.Root)
            {
                if (!string.IsNullOrEmpty(section.Title)) sb.Append(' ', depth * 2).AppendLine("-- " + section.Title);
                foreach (var cell in section)
                {
                    Add(sb, depth, new Target { El = tv, Cell = cell }, CellText(cell));
                    if (cell is ViewCell vc && vc.View != null) Walk(sb, vc.View, depth + 1, true);
                }
            }
        }

        /// <summary>Runs one console command on the shown page: tap N, type N text, toggle N, pick N item, back, menu;
        /// while a popup waits, the line is its answer ("back" cancels). Returns an error message or null.</summary>
        public static string Do(string command)
        {
            command = command.Trim();
            if (HasPending) { Answer(command == "back" ? "" : command); return null; }
            var parts = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            return Host.Run(() =>
            {
                Build();
                switch (parts[0])
                {
                    case "back": Host.CurrentActivity?.OnBackPressed(); return null;
                    case "menu":
                        var f = All().OfType<FlyoutPage>().FirstOrDefault();
                        if (f == null) return "no menu";
                        f.IsPresented = !f.IsPresented;
                        return null;
                }
                if (parts.Length < 2 || !int.TryParse(parts[1], out var n) || n < 1 || n > targets.Count) return "usage: tap N | type N text | toggle N | pick N item | back | menu | quit";
                var t = targets[n - 1];
                var arg = parts.Length > 2 ? parts[2] : "";
                switch (parts[0])
                {
                    case "tap": return Tap(t);
                    case "type": return TypeText(t, arg);
                    case "toggle": return Toggle(t);
                    case "pick": return Pick(t, arg);
                }
                return "unknown command " + parts[0];
            });
        }

        static List<Page> All() { var l = new List<Page>(); var m = Xamarin.Forms.Application.Current?.MainPage; if (m != null) All(m, l); return l; }

        static string Tap(Target t)
        {
            if (t.Cell != null && t.El is ListView lv)
            {
                if (t.Group >= 0) lv.NotifyRowTapped(t.Group, t.Index, t.Cell); else lv.NotifyRowTapped(t.Index, t.Cell);
                if (t.Cell is ViewCell vc && Tappable(vc.View)) Gestures(vc.View);
                return null;
            }
            if (t.Cell != null) { typeof(Cell).GetMethod("OnTapped", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(t.Cell, null); return null; }
            switch (t.El)
            {
                case Button b: b.SendClicked(); return null;
                case ImageButton ib: ib.SendClicked(); return null;
                case ToolbarItem ti: ((IMenuItemController)ti).Activate(); return null;
                case Switch _: case CheckBox _: return Toggle(t);
            }
            if (CheckedProperty(t.El) != null) return Toggle(t);
            for (var e = t.El; e != null; e = e.Parent) if (Tappable(e)) { Gestures((View)e); return null; }
            return "nothing to tap there";
        }

        static void Gestures(View v) { foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) g.SendTapped(v); }

        static string TypeText(Target t, string text)
        {
            // The whole text is set in one step, so one change follows, whereas typing on an
            // Android entry updates Text after each keystroke.
            if (t.El is InputView iv) iv.Text = text;
            else if (t.Cell is EntryCell ec) ec.Text = text;
            else return "not a text field";
            return null;
        }

        static string Toggle(Target t)
        {
            if (t.El is Switch s) s.IsToggled = !s.IsToggled;
            else if (t.El is CheckBox c) c.IsChecked = !c.IsChecked;
            else if (t.Cell is SwitchCell sc) sc.On = !sc.On;
            else if (CheckedProperty(t.El) is BindableProperty p) t.El.SetValue(p, !(bool)t.El.GetValue(p));
            else return "not a switch";
            return null;
        }

        static string Pick(Target t, string item)
        {
            switch (t.El)
            {
                case Picker p:
                    int i = p.Items.ToList().FindIndex(x => string.Equals(x, item, StringComparison.OrdinalIgnoreCase));
                    if (i < 0 && int.TryParse(item, out var n) && n >= 1 && n <= p.Items.Count) i = n - 1;
                    if (i < 0) return "no item " + item;
                    p.SelectedIndex = i;
                    return null;
                case DatePicker d: if (!DateTime.TryParse(item, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return "not a date"; d.Date = date; return null;
                case TimePicker tp: if (!TimeSpan.TryParse(item, CultureInfo.InvariantCulture, out var time)) return "not a time"; tp.Time = time; return null;
            }
            return "not a picker";
        }
    }
}
