namespace zaltanix.inapp
{
    public interface IInAppSystem
    {
        void Initialize();
    }

    public interface ISalesSystem
    {
        void Initialize();
    }

    public interface IInGameSystem
    {
        void Initialize();
    }
}
