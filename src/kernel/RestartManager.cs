namespace zaltanix.kernel
{
    public class RestartManager
    {
        public bool isMinimizedCheckDisabled { get; set; }
    }
}
