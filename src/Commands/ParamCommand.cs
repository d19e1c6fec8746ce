/*
 * Binds an owner to a delegate so that the result can be used as an IParamCommand: Execute calls
 * the stored action with the stored owner first, then the command's own arguments.
 */
using System;

namespace LANNOLIX.Commands
{
    /// <summary>
    /// Makes commands that call an action with their owner and their arguments.
    /// </summary>
    public static class ParamCommand
    {
        public static IParamCommand<T> Obtain<TOwner, T>(TOwner owner, Action<TOwner, T> action)
        {
            return new OwnedCommand<TOwner, T>(owner, action);
        }

        public static IParamCommand<T1, T2, T3> Obtain<TOwner, T1, T2, T3>(TOwner owner, Action<TOwner, T1, T2, T3> action)
        {
            return new OwnedCommand<TOwner, T1, T2, T3>(owner, action);
        }

        /// <summary>
        /// Holds a strong reference to its owner, so whoever keeps the command keeps the owner
        /// alive too.
        /// </summary>
        class OwnedCommand<TOwner, T> : IParamCommand<T>
        {
            readonly TOwner owner;
            readonly Action<TOwner, T> action;

            public OwnedCommand(TOwner owner, Action<TOwner, T> action)
            {
                this.owner = owner;
                this.action = action;
            }

            public void Execute(T param)
            {
                // Example: a command made by Obtain(handler, action) calls action(handler, 5) on
                // Execute(5), and passes the same handler on every later call.
                action(owner, param);
            }
        }

        class OwnedCommand<TOwner, T1, T2, T3> : IParamCommand<T1, T2, T3>
        {
            readonly TOwner owner;
            readonly Action<TOwner, T1, T2, T3> action;

            public OwnedCommand(TOwner owner, Action<TOwner, T1, T2, T3> action)
            {
                this.owner = owner;
                this.action = action;
            }

            public void Execute(T1 param1, T2 param2, T3 param3)
            {
                action(owner, param1, param2, param3);
            }
        }
    }
}
