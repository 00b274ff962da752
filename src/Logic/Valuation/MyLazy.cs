/*
 * Defers running the factory until Value is first read and then caches the result. Assigning Value
 * directly marks it created, so the factory is skipped.
 */
using System;

namespace Fast.Logic.Valuation
{
    public class MyLazy<T>
    {
        private readonly Func<T> valueFactory;
        private T value;

        public bool IsValueCreated { get; private set; }

        public T Value
        {
            get
            {
                if (!IsValueCreated)
                {
                    GetValue();
                }
                return value;
            }
            set
            {
                this.value = value;
                IsValueCreated = true;
            }
        }

        public MyLazy(Func<T> valueFactory)
        {
            this.valueFactory = valueFactory;
        }

        /// <summary>
        /// Runs the factory on every call, replacing any cached or assigned value.
        /// </summary>
        public void GetValue()
        {
            value = valueFactory();
            IsValueCreated = true;
        }
    }
}
