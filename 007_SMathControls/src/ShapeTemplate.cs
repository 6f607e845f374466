/*
 * Wraps a Shape. When that shape is null or has no Terms, the template returns the shared
 * ExceptionPoints shape instead.
 */
using SMath.Manager;

namespace SMath.Controls
{
    public class ShapeTemplate
    {
        Shape shape;

        public Shape Shape
        {
            get 
            {
                if ((shape != null) && (shape.Terms.Length > 0))
                    return shape;
                else
                    return ShapeTemplate.ExceptionPoints; 
            }
            set { shape = value; }
        }

        public ShapeTemplate()
        {
            this.Shape = new Shape();
        }

        /// <summary>
        /// A single static instance shared by every template, so changes made through any fallback
        /// are seen by all of them.
        /// </summary>
        public static Shape ExceptionPoints = new Shape();
    }
}
