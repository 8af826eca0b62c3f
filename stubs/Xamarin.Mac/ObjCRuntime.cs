// Stand-in for Xamarin.Mac's ObjCRuntime and CoreGraphics: selectors and geometry.
namespace ObjCRuntime
{
    /// <summary>An Objective-C method name such as "terminate:"; equal names are equal selectors.</summary>
    public class Selector
    {
        public Selector(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static bool operator ==(Selector a, Selector b) => a?.Name == b?.Name;

        public static bool operator !=(Selector a, Selector b) => !(a == b);

        public override bool Equals(object obj) => obj is Selector s && s.Name == Name;

        public override int GetHashCode() => Name.GetHashCode();
    }
}

namespace CoreGraphics
{
    public struct CGPoint
    {
        public CGPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct CGSize
    {
        public CGSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct CGRect
    {
        public CGRect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Size can only be read here, unlike CoreGraphics' CGRect, whose Size can also be set.
        /// </summary>
        public CGSize Size => new CGSize(Width, Height);
    }
}
