using UnityEngine;

namespace zaltanix.taskmanager
{
    public abstract class Task : MonoBehaviour
    {
        public bool dontRunAgain = true;

        public bool isCompleted { get; private set; }

        public void Run()
        {
            if(isCompleted && dontRunAgain)
                return;

            isCompleted = false;
            DoStart();
        }

        protected abstract void DoStart();

        protected void Complete()
        {
            isCompleted = true;
        }
    }
}
