namespace App.Helpers;

static class Combinators
{
    /// <summary>
    ///     Let. Basically just apply the function.
    /// </summary>
    /// <param name="a">Object</param>
    /// <param name="fn">Function</param>
    /// <typeparam name="A">Type of a</typeparam>
    public static void let<A>(A a, Action<A> fn)
    {
        fn(a);
    }

    public static void let<A, B>(A a, B b, Action<A, B> fn)
    {
        fn(a, b);
    }

    public static void let<A, B, C>(A a, B b, C c, Action<A, B, C> fn)
    {
        fn(a, b, c);
    }

    public static void let<A, B, C, D>(A a, B b, C c, D d, Action<A, B, C, D> fn)
    {
        fn(a, b, c, d);
    }

    public static void let<A, B, C, D, E>(A a, B b, C c, D d, E e, Action<A, B, C, D, E> fn)
    {
        fn(a, b, c, d, e);
    }

    public static R let<A, R>(A a, Func<A, R> fn) => fn(a);

    public static R let<A, B, R>(A a, B b, Func<A, B, R> fn) => fn(a, b);

    public static R let<A, B, C, R>(A a, B b, C c, Func<A, B, C, R> fn) => fn(a, b, c);

    public static R let<A, B, C, D, R>(A a, B b, C c, D d, Func<A, B, C, D, R> fn) => fn(a, b, c, d);

    public static R let<A, B, C, D, E, R>(A a, B b, C c, D d, E e, Func<A, B, C, D, E, R> fn) => fn(a, b, c, d, e);

    /// <summary>
    ///     Kind of like if-else.
    /// </summary>
    /// <param name="a">Condition</param>
    /// <param name="fn">Function A</param>
    /// <param name="el">Function B</param>
    public static void when(Boolean a, Action fn, Action el)
    {
        if (a)
            fn();
        else
            el();
    }

    /// <summary>
    ///     Kind of like if-else.
    /// </summary>
    /// <param name="a">Condition</param>
    /// <param name="fn">Function A</param>
    /// <param name="el">Function B</param>
    public static R when<R>(Boolean a, Func<R> fn, Func<R> el) => a ? fn() : el();

    /// <summary>
    ///     Kind of like if-else for Optional values.
    /// </summary>
    /// <param name="a">Value</param>
    /// <param name="fn">Function A</param>
    /// <param name="none">Function B</param>
    public static R whenSome<A, R>(A? a, Func<A, R> fn, Func<R> none)
        => when(a is not null, () => fn(a!), none);

    /// <summary>
    /// Action form of whenSome; null runs none, otherwise fn gets the value.
    /// </summary>
    public static void whenSome<A>(A? a, Action<A> fn, Action none)
        => when(a is not null, () => fn(a!), none);

    /// <summary>
    /// Runs a function only for its side effects and discards its result.
    /// </summary>
    public static void pass<R>(Func<R> fn)
    {
        fn();
    }

    /// <summary>
    /// Catches every exception type and passes it to the handler instead of rethrowing.
    /// </summary>
    public static void @try(Action fn, Action<Exception> @catch)
    {
        try
        {
            fn();
        }
        catch (Exception e)
        {
            @catch(e);
        }
    }

    /// <summary>
    /// The handler's value stands in for the failed result, so the caller always gets an R unless
    /// the handler itself throws.
    /// </summary>
    public static R @try<R>(Func<R> fn, Func<Exception, R> @catch)
    {
        try
        {
            return fn();
        }
        catch (Exception e)
        {
            return @catch(e);
        }
    }
}
