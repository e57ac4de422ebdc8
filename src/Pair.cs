/*
 * Mutable holder of two values of independent types, each a plain get/set property with no checks.
 */
namespace USBFM
{
    public class Pair<T1, T2>
    {
        private T1 _value1;
        private T2 _value2;
        public T1 Value1
        {
            get { return _value1; }
            set { _value1 = value; }
        }
        public T2 Value2
        {
            get { return _value2; }
            set { _value2 = value; }
        }
    }
}
