/*
 * Mutable holder of three values of independent types; each is a plain get/set property with no
 * validation, so values start at their type defaults.
 */
namespace USBFM
{
    public class Triple<T1, T2, T3>
    {
        private T1 _value1;
        private T2 _value2;
        private T3 _value3;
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
        public T3 Value3
        {
            get { return _value3; }
            set { _value3 = value; }
        }
    }
}
