// Stand-in for Mono.Android's views and the Support widgets: views and menus built from the app's resources.
using System.Reflection;
using System.Xml.Linq;
using Android.Graphics;
using Android.Runtime;
using Android.Support.Design.Widget;

namespace Android.Runtime
{
    // Finds a resource through the Resource class named by the app's ResourceDesignerAttribute.
    static class Res
    {
        internal const string AndroidNs = "{http://schemas.android.com/apk/res/android}";

        static FieldInfo[] Fields(string kind) => AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetCustomAttribute<ResourceDesignerAttribute>() is { IsApplication: true } d ? a.GetType(d.FullName) : null)
            .First(t => t != null)
            .GetNestedTypes().First(t => t.Name.Equals(kind, StringComparison.OrdinalIgnoreCase)).GetFields();
        static string Name(string kind, int id) => Fields(kind).First(f => (int)f.GetValue(null) == id).Name;
        static XDocument Load(string kind, string name) => XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", kind, name + ".xml"));

        // "@+id/name" or "@menu/name"
        internal static int Id(string reference)
        {
            var parts = reference.TrimStart('@', '+').Split('/');
            return (int)Fields(parts[0]).First(f => f.Name == parts[1]).GetValue(null);
        }

        internal static XDocument Xml(string kind, int id) => Load(kind, Name(kind, id));

        internal static string String(int id) =>
            Load("values", "Strings").Root.Elements("string").First(e => (string)e.Attribute("name") == Name("string", id)).Value;
    }
}

namespace Android.Views
{
    public interface IMenuItem
    {
        int ItemId { get; }
        bool IsVisible { get; }
        IMenuItem SetVisible(bool visible);
    }

    public interface IMenu
    {
        IMenuItem FindItem(int id);
        bool PerformIdentifierAction(int id, int flags);
    }

    public class MenuBuilder : IMenu
    {
        readonly List<IMenuItem> items = new();
        internal Action<IMenuItem> ItemSelected;

        internal void Add(int id) => items.Add(new MenuItem(id));
        public IMenuItem FindItem(int id) => items.FirstOrDefault(i => i.ItemId == id);

        public bool PerformIdentifierAction(int id, int flags)
        {
            var item = FindItem(id);
            if (item != null)
                ItemSelected?.Invoke(item);
            return item != null;
        }

        class MenuItem(int id) : IMenuItem
        {
            public int ItemId { get; } = id;
            public bool IsVisible { get; private set; } = true;

            public IMenuItem SetVisible(bool visible)
            {
                IsVisible = visible;
                return this;
            }
        }
    }

    public class MenuInflater
    {
        public void Inflate(int menuRes, IMenu menu)
        {
            foreach (var item in Res.Xml("menu", menuRes).Descendants("item"))
                ((MenuBuilder)menu).Add(Res.Id((string)item.Attribute(Res.AndroidNs + "id")));
        }
    }

    public class View : Java.Lang.Object
    {
        public int Id { get; set; }

        public event EventHandler Click;

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        /// <summary>
        /// The color is dropped; Android paints the view's background with it.
        /// </summary>
        public void SetBackgroundColor(Color color) { }

        public T FindViewById<T>(int id) where T : View => (T)FindViewTraversal(id);
        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;
    }

    public class ViewGroup : View
    {
        readonly List<View> children = new();

        public void AddView(View child) => children.Add(child);
        internal override View FindViewTraversal(int id) => base.FindViewTraversal(id) ?? children.Select(c => c.FindViewTraversal(id)).FirstOrDefault(v => v != null);
    }

    public class LayoutInflater
    {
        /// <summary>
        /// root and attachToRoot are ignored and the new view is returned unattached, unlike
        /// Android, which adds it to root and returns root when attachToRoot is true.
        /// </summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => Build(Res.Xml("layout", resource).Root);

        // An element names its view's class, in full or in short.
        static View Build(XElement element)
        {
            var name = "." + element.Name.LocalName;
            var view = (View)Activator.CreateInstance(typeof(View).Assembly.GetTypes().First(t => ("." + t.FullName).EndsWith(name, StringComparison.OrdinalIgnoreCase)));

            if (element.Attribute(Res.AndroidNs + "id") is { } id)
                view.Id = Res.Id(id.Value);
            if (element.Attribute("{http://schemas.android.com/apk/res-auto}menu") is { } menu)
                new MenuInflater().Inflate(Res.Id(menu.Value), ((NavigationView)view).Menu);
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Build(child));
            return view;
        }
    }
}

namespace Android.Widget
{
    public class ImageView : Android.Views.View { }
    public class FrameLayout : Android.Views.ViewGroup { }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : Android.Views.ViewGroup { }
}

namespace Android.Support.V4.Widget
{
    public class DrawerLayout : Android.Views.ViewGroup
    {
        public const int LockModeUnlocked = 0;
        public const int LockModeLockedClosed = 1;

        Android.Views.View openDrawer;

        public interface IDrawerListener { }

        public int DrawerLockMode { get; private set; }

        public void SetDrawerLockMode(int lockMode) => DrawerLockMode = lockMode;
        /// <summary>
        /// The listener is dropped, so no drawer opening or closing ever reaches it, unlike
        /// Android.
        /// </summary>
        public void SetDrawerListener(IDrawerListener listener) { }
        public void OpenDrawer(Android.Views.View drawerView) => openDrawer = drawerView;
        public bool IsDrawerOpen(Android.Views.View drawer) => openDrawer == drawer;
        public void CloseDrawers() => openDrawer = null;
    }
}

namespace Android.Support.Design.Widget
{
    using Android.Views;

    public class NavigationView : Android.Widget.FrameLayout
    {
        readonly MenuBuilder menu = new();
        public NavigationView() { menu.ItemSelected = item => NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(item)); }

        public IMenu Menu => menu;
        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public class NavigationItemSelectedEventArgs(IMenuItem menuItem) : EventArgs
        {
            public IMenuItem MenuItem { get; } = menuItem;
        }
    }
}
