/// <summary>
/// Generic one-argument delegate returning TResult, declared in the global namespace.
/// </summary>
public delegate TResult Func<TArg0, TResult>(TArg0 arg0);
