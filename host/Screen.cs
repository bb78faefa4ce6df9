// Stand-in for the phone's screen: prints, as text, what a user would see (the open alert, else the top
// modal page, else the flyout, else Shell's current page) and numbers each element a finger can act on.
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.UI.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace GeoCampus.Host;

/// <summary>
/// Print builds one Screen and then it is only read: Text holds the printed lines, Targets the
/// numbered elements in print order, and IsBusy and Map hold what the walk found. AppHost keeps the
/// last Screen, so the numbers in a command refer to what the user last saw.
/// </summary>
public sealed class Screen
{
    /// <summary>One numbered element: what `tap`, `type`, `pick`, `select`, `date`, `time` act on.</summary>
    public sealed record Target(int Number, string Kind, string Text, Element Element, object Item = null, View ItemView = null);

    private readonly StringBuilder _text = new();
    /// <summary>
    /// Numbers start at 1 and follow print order; Add takes the next number from this list's count.
    /// </summary>
    private readonly List<Target> _targets = [];

    /// <summary>Item views built for collection views, kept so their state lives between prints.</summary>
    private static readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> ItemViews = new();

    public string Text => _text.ToString();
    /// <summary>An activity indicator is spinning on this screen.</summary>
    public bool IsBusy { get; private set; }
    /// <summary>The first map shown on this screen (what `maptap` taps), or null.</summary>
    public MapControl Map { get; private set; }
    public IReadOnlyList<Target> Targets => _targets;

    /// <summary>Prints the current screen; call it on the UI thread.</summary>
    public static Screen Print(AppHost host)
    {
        var s = new Screen();
        var alert = host.OpenAlert;
        var window = host.Window;
        var modal = window?.Navigation.ModalStack.LastOrDefault();
        var shell = host.Shell;
        // Only one layer is printed, in this order of precedence: an open alert hides everything
        // else, then the top modal page, then a presented flyout, then the current page.
        if (alert != null)
        {
            s.Line("=== alert ===");
            if (!string.IsNullOrEmpty(alert.Title)) s.Line(alert.Title);
            if (!string.IsNullOrEmpty(alert.Message)) s.Line(alert.Message);
            // An alert adds no targets, so element commands find nothing while it is open. Without
            // an accept button only the cancel text appears under [yes/no], and AppHost answers
            // both yes and no with false.
            s.Line(alert.Accept == null ? $"[yes/no] {alert.Cancel}" : $"[yes] {alert.Accept}   [no] {alert.Cancel}");
        }
        else if (modal != null)
        {
            // A modal whose type is named PopupPage and whose Content is set is headed with its
            // content's type name; any other modal uses Name.
            var shown = modal.GetType().Name == "PopupPage" && modal is ContentPage { Content: { } popup } ? popup.GetType().Name : Name(modal);
            s.Line($"=== {shown} (popup) ===");
            s.Walk(modal, 0);
        }
        else if (shell != null && shell.FlyoutIsPresented)
        {
            s.Line("=== menu ===");
            // Header, content and footer are walked in that order; a part that is not an Element,
            // such as a plain string header, prints nothing.
            foreach (var part in new[] { shell.FlyoutHeader, shell.FlyoutContent, shell.FlyoutFooter })
                if (part is Element e) s.Walk(e, 0);
        }
        else
        {
            // Without a Shell this falls back to the window's page.
            var page = shell?.CurrentPage ?? window?.Page;
            if (page == null) { s.Line("(no page)"); return s; }
            s.Line($"=== {Name(page)} ===");
            // The Shell title view is walked first, with a "title: " prefix, so its lines and
            // targets come before the page's.
            if (Shell.GetTitleView(page) is View title) s.Walk(title, 0, "title: ");
            s.Walk(page, 0);
        }
        return s;
    }

    private static string Name(Page page) => string.IsNullOrEmpty(page.Title) ? page.GetType().Name : page.Title;

    private void Line(string line) => _text.AppendLine(line);

    private int Add(string kind, string text, Element element, object item = null, View itemView = null)
    {
        // For example, with two targets already added the next one gets number 3, the same number
        // its printed line shows.
        var n = _targets.Count + 1;
        _targets.Add(new Target(n, kind, text, element, item, itemView));
        return n;
    }

    private void Walk(Element element, int depth, string prefix = "")
    {
        // An invisible element hides its whole subtree, targets included, so the numbers skip
        // nothing visible.
        if (element is VisualElement { IsVisible: false })
            return;
        // The prefix goes before the indentation: with prefix "title: " and depth 2 the pad is
        // "title: " followed by four spaces.
        var pad = prefix + new string(' ', depth * 2);
        var off = element is VisualElement { IsEnabled: false } ? " (disabled)" : "";
        // Only TapGestureRecognizer counts here, while WalkActionsOnly keeps any element with a
        // gesture recognizer.
        bool tappable = element is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        switch (element)
        {
            case Label label:
                var text = label.FormattedText?.ToString() ?? label.Text;
                // A tappable label gets a number even when its text is empty; a plain label
                // without visible text prints nothing.
                if (tappable) Line($"{pad}[{Add("tap", text, label)}] {text}{off}");
                else if (!string.IsNullOrWhiteSpace(text)) Line(pad + text);
                return;
            case Button button:
                var bt = string.IsNullOrEmpty(button.Text) ? ImageName(button.ImageSource) : button.Text;
                Line($"{pad}[{Add("button", bt, button)}] ({bt}){off}");
                return;
            case ImageButton ib:
                var it = ImageName(ib.Source);
                Line($"{pad}[{Add("button", it, ib)}] ({it}){off}");
                return;
            case Image image:
                var im = ImageName(image.Source);
                Line(tappable ? $"{pad}[{Add("tap", im, image)}] image {im}{off}" : $"{pad}image {im}{off}");
                return;
            case SearchBar or Entry or Editor:
                var input = (InputView)element;
                var kind = element is SearchBar ? "search" : element is Editor ? "editor" : "entry";
                var value = input.Text ?? "";
                // A password entry shows one bullet per character, so its length is visible but
                // not its content.
                if (element is Entry { IsPassword: true }) value = new string('•', value.Length);
                Line($"{pad}[{Add("input", input.Placeholder, input)}] {kind} \"{input.Placeholder}\": {value}{off}");
                return;
            case Picker picker:
                // Each item shows its index, and the selected one is starred: with SelectedIndex
                // 1, items A and B print as "A (0) | B (1)*". That index is what `pick N index`
                // accepts.
                var items = string.Join(" | ", picker.Items.Select((x, i) => i == picker.SelectedIndex ? $"{x} ({i})*" : $"{x} ({i})"));
                Line($"{pad}[{Add("picker", picker.Title, picker)}] picker \"{picker.Title}\": {items}{off}");
                return;
            case DatePicker dp:
                Line($"{pad}[{Add("date", null, dp)}] date: {dp.Date:yyyy-MM-dd}{off}");
                return;
            case TimePicker tp:
                Line($"{pad}[{Add("time", null, tp)}] time: {tp.Time:hh\\:mm}{off}");
                return;
            case CheckBox cb:
                Line($"{pad}[{Add("checkbox", null, cb)}] [{(cb.IsChecked ? "x" : " ")}]{off}");
                return;
            case Switch sw:
                // Switches share the kind "checkbox" with check boxes; tapping either toggles it.
                Line($"{pad}[{Add("checkbox", null, sw)}] switch {(sw.IsToggled ? "on" : "off")}{off}");
                return;
            case ActivityIndicator ai:
                // A running indicator sets IsBusy, which keeps AppHost's wait going; a stopped
                // indicator prints nothing.
                if (ai.IsRunning) { Line(pad + "(busy…)"); IsBusy = true; }
                return;
            case ItemsView list:
                WalkItems(list, depth, pad);
                return;
            case MapControl map:
                // Only the first map is kept for `maptap`; later maps still print their line.
                Map ??= map;
                Line(pad + MapLine(map.Map));
                return;
        }
        // A tappable container that no case above matched is numbered once, with a summary; below
        // it, only actionable children get numbers, so its labels are not listed again.
        if (tappable)
        {
            // a tapped container: named after what it shows (its labels, else its images)
            var summary = LabelsOf(element);
            if (summary.Length == 0)
                summary = string.Join(" | ", Shown(element).OfType<Image>().Select(i => "image " + ImageName(i.Source)));
            Line($"{pad}[{Add("tap", summary, element)}] tap area: {summary}{off}");
            foreach (var child in Children(element))
                WalkActionsOnly(child, depth + 1);
            return;
        }
        // A container without a tap passes the prefix on at the same depth, so plain nesting adds
        // no indentation.
        foreach (var child in Children(element))
            Walk(child, depth, prefix);
    }

    private void WalkItems(ItemsView list, int depth, string pad)
    {
        // A null ItemsSource, or one that is not enumerable, counts as an empty list.
        var items = (list.ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? [];
        var selectable = list as SelectableItemsView;
        var cache = ItemViews.GetOrCreateValue(list);
        // Views for items that left the source are dropped, so an item added again gets a fresh
        // view. Keys use the items' equality, so equal items share one view.
        foreach (var gone in cache.Keys.Where(k => !items.Contains(k)).ToList())
            cache.Remove(gone);
        if (items.Count == 0)
        {
            // A string-like EmptyView goes on the "(empty)" line, while a View EmptyView is walked
            // one level deeper.
            var empty = list.EmptyView is View ? null : list.EmptyView?.ToString();
            Line($"{pad}list: (empty){(empty != null ? " " + empty : "")}");
            if (list.EmptyView is View emptyView) Walk(emptyView, depth + 1);
            return;
        }
        Line($"{pad}list: {items.Count} item(s)");
        // Null items are counted in the header but get no row and no number.
        foreach (var item in items.Where(i => i != null))
        {
            if (!cache.TryGetValue(item, out var view))
            {
                // A DataTemplateSelector picks a template per item. Without any template, the row
                // is a label showing the item's ToString.
                var template = list.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, list) : list.ItemTemplate;
                view = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                // The binding context is set before the view joins the list as its parent, and the
                // view is cached so bindings and control state persist across prints.
                view.BindingContext = item;
                view.Parent = list;
                cache[item] = view;
            }
            var text = LabelsOf(view);
            // This covers single selection through SelectedItem and multiple selection through
            // SelectedItems.
            bool selected = selectable != null && (Equals(selectable.SelectedItem, item) || (selectable.SelectedItems?.Contains(item) ?? false));
            // An item target points at the list and carries both the item and its row view: Tap
            // uses the row's gestures, and Select uses the item.
            var n = Add("item", text, list, item, view);
            Line($"{new string(' ', (depth + 1) * 2)}[{n}] {text}{(selected ? "  *selected*" : "")}");
            // what the row holds besides its labels (buttons, check boxes…) is numbered too
            foreach (var child in Children(view))
                WalkActionsOnly(child, depth + 2);
        }
    }

    private void WalkActionsOnly(Element element, int depth)
    {
        if (element is VisualElement { IsVisible: false }) return;
        // Labels without gesture recognizers are skipped here, since the row or area text already
        // shows them.
        if (element is Label && !(element is View v && v.GestureRecognizers.Count > 0)) return;
        // An actionable element is printed by Walk with its own number; anything else is searched
        // for actionable descendants.
        if (element is Button or ImageButton or InputView or Picker or DatePicker or TimePicker or CheckBox or Switch
            || element is View { GestureRecognizers.Count: > 0 })
        {
            Walk(element, depth);
            return;
        }
        foreach (var child in Children(element))
            WalkActionsOnly(child, depth);
    }

    /// <summary>"map: centre X Y | layers: name (n features), …" (coordinates are the map's own).</summary>
    private static string MapLine(Mapsui.Map map)
    {
        if (map == null) return "map: (none)";
        // A memory layer's count asks for its features within its own extent grown by 1, at the
        // viewport resolution but never below 1; a layer without an extent counts 0. Other layers
        // print only their name.
        var v = map.Navigator.Viewport;
        // a memory layer shows what it draws: the features it hands out for its extent
        var layers = string.Join(", ", map.Layers.Select(l => l is MemoryLayer m
            ? $"{l.Name} ({(m.Extent == null ? 0 : m.GetFeatures(m.Extent.Grow(1), Math.Max(v.Resolution, 1)).Count())})"
            : l.Name));
        // Until the viewport has a size the line says "not laid out". Otherwise the centre gets
        // one decimal, so 1234.56 prints as 1234.6.
        var centre = v.HasSize() ? $"centre {v.CenterX:0.#} {v.CenterY:0.#}, resolution {v.Resolution:0.##}" : "not laid out";
        return $"map: {centre} | layers: {layers}";
    }

    /// <summary>The visible elements under <paramref name="e"/> (an invisible one hides its subtree).</summary>
    private static IEnumerable<Element> Shown(Element e) =>
        Children(e).Where(c => c is not VisualElement { IsVisible: false }).SelectMany(c => new[] { c }.Concat(Shown(c)));

    /// <summary>The texts of the visible labels under <paramref name="e"/>, joined with " | ".</summary>
    private static string LabelsOf(Element e) => string.Join(" | ", Shown(e).Prepend(e).OfType<Label>()
        .Select(l => l.FormattedText?.ToString() ?? l.Text).Where(t => !string.IsNullOrWhiteSpace(t)));

    /// <summary>
    /// Content holders yield their single content, and layouts their children; any other element
    /// falls back to its visual-tree children.
    /// </summary>
    internal static IEnumerable<Element> Children(Element e) => e switch
    {
        Layout layout => layout.Children.OfType<Element>(),
        ContentPage page => One(page.Content),
        ScrollView scroll => One(scroll.Content),
        Border border => One(border.Content),
        ContentView cv => One(cv.Content),
        _ => ((IVisualTreeElement)e).GetVisualChildren().OfType<Element>(),
    };

    /// <summary>
    /// Null content yields no children.
    /// </summary>
    private static IEnumerable<Element> One(Element e) => e == null ? [] : [e];

    /// <summary>
    /// A file source prints its file name and a URI source its URI; other source types print
    /// "(image)".
    /// </summary>
    internal static string ImageName(ImageSource source) => source switch
    {
        FileImageSource f => f.File,
        UriImageSource u => u.Uri?.ToString(),
        null => "(no image)",
        _ => "(image)",
    };
}
