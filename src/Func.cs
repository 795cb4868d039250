/// <summary>
/// Generic delegate types for one- and two-argument functions returning a result.
/// </summary>
public delegate TResult Func<TArg0, TResult>(TArg0 arg0);

public delegate TResult Func<TArg0, TArg1, TResult>(TArg0 arg0, TArg1 arg1);
