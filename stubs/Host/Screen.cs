// What the screen shows: the texts of a page's or popup's named labels as they change, and the
// labels inside a named layout when it comes into view. It also scrolls a named scroll view
// where the app asks, as the platform would, so that the app's ScrollToAsync completes.
using System.Reflection;
using Stubs;

namespace QrXpress.Host;

public static class Screen
{
    public static void Watch(Element root)
    {
        string owner = root.GetType().Name;
        foreach (var field in root.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly))
        {
            switch (field.GetValue(root))
            {
                case Label label:
                    if (!string.IsNullOrEmpty(label.Text) && Seen(label))
                        Phone.Show("screen", $"{owner}.{field.Name}: {label.Text}");
                    label.PropertyChanged += (s, e) =>
                    {
                        if ((e.PropertyName == Label.TextProperty.PropertyName || e.PropertyName == VisualElement.IsVisibleProperty.PropertyName)
                            && !string.IsNullOrEmpty(label.Text) && Seen(label))
                            Phone.Show("screen", $"{owner}.{field.Name}: {label.Text}");
                    };
                    break;
                case ScrollView scroll:
                    ((IScrollViewController)scroll).ScrollToRequested += (s, e) =>
                    {
                        scroll.SetScrolledPosition(e.ScrollX, e.ScrollY);
                        scroll.SendScrollFinished();
                    };
                    break;
                case Layout layout:
                    layout.PropertyChanged += (s, e) =>
                    {
                        if (e.PropertyName == VisualElement.IsVisibleProperty.PropertyName && Seen(layout))
                            Phone.Show("screen", $"{owner}.{field.Name} shown: " + string.Join(" | ",
                                layout.GetVisualTreeDescendants().OfType<Label>().Where(l => !string.IsNullOrEmpty(l.Text)).Select(l => l.Text)));
                    };
                    break;
            }
        }
    }

    static bool Seen(Element element) =>
        element is not VisualElement visual || (visual.IsVisible && (element.Parent == null || Seen(element.Parent)));
}
