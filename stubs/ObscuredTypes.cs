// Stand-in for the anti-cheat library's ObscuredBool: holds a plain bool.
namespace CodeStage.AntiCheat.ObscuredTypes
{
    public struct ObscuredBool
    {
        private readonly bool _value;

        private ObscuredBool(bool value)
        {
            _value = value;
        }

        public static implicit operator ObscuredBool(bool value)
        {
            return new ObscuredBool(value);
        }

        public static implicit operator bool(ObscuredBool value)
        {
            return value._value;
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }
}
