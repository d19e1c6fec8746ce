namespace LANNOLIX.Commands
{
    /// <summary>
    /// A command that runs with one argument.
    /// </summary>
    public interface IParamCommand<T>
    {
        void Execute(T param);
    }

    /// <summary>
    /// A command that runs with three arguments.
    /// </summary>
    public interface IParamCommand<T1, T2, T3>
    {
        void Execute(T1 param1, T2 param2, T3 param3);
    }
}
