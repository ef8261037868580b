/*
 * Input classes for the add-in; in Point only _a has a property.
 */
namespace Sample {
    public class Point {
        private int _a;
        private string m_b;
        private double c;

        public int A {
            get { return this._a; }
        }
    }

    public class Empty {
    }
}
