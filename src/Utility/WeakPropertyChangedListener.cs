/*
 * Forwards PropertyChanged events to a handler without letting the event source keep that handler
 * alive. The source's event holds the listener, the listener holds the handler through a
 * WeakReference, and the returned LifetimeHandle holds the handler strongly. Once the handler is
 * collected, the next event unsubscribes the listener. The lambda overloads watch one property
 * named by an expression such as () => model.Name.
 */
using System.ComponentModel;
using System.Linq.Expressions;

namespace Elvatra.Common.Utility;

public partial class WeakPropertyChangedListener
    : IWeakListener
{
    private INotifyPropertyChanged? notify;
    private WeakReference? weakReferenceToHandler;

    private WeakPropertyChangedListener(INotifyPropertyChanged notify, PropertyChangedEventHandler handler)
    {
        this.notify = notify;
        this.weakReferenceToHandler = new WeakReference(handler);
        notify.PropertyChanged += this.OnPropertyChanged;
    }

    /// <summary>
    /// The source holds only this listener, and the listener holds the handler weakly; the
    /// returned handle keeps the handler alive until it is disposed.
    /// </summary>
    public static LifetimeHandle Attach(INotifyPropertyChanged notify, PropertyChangedEventHandler handler)
    {
        Param.RequireNotNull(notify, nameof(notify));
        Param.RequireNotNull(handler, nameof(handler));

        return new LifetimeHandle(handler, new WeakPropertyChangedListener(notify, handler));
    }

    public void Disconnect()
    {
        if (this.notify != null)
        {
            this.notify.PropertyChanged -= this.OnPropertyChanged;
            this.notify = null;
        }
    }

    private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A collected handler yields null here, so the listener detaches itself rather than keep
        // receiving events.
        if (this.weakReferenceToHandler?.Target is PropertyChangedEventHandler handler)
            handler(sender, e);
        else
            this.Disconnect();
    }

    public static LifetimeHandle Attach<TReturn>(Expression<Func<TReturn>> notifyPropertyLambda, Action action)
    {
        Param.RequireNotNull(notifyPropertyLambda, nameof(notifyPropertyLambda));

        // The lambda body must be a member access; anything else throws InvalidCastException here.
        MemberExpression memberExpression = (MemberExpression)notifyPropertyLambda.Body;
        string sourcePropertyName = memberExpression.Member.Name;

        // The owning object is read once, now; reassigning the variable it came from later does
        // not move the subscription.
        INotifyPropertyChanged notify = (INotifyPropertyChanged)memberExpression.Expression!.Evaluate();
        return Attach(notify, (s, e) =>
        {
            // A null or empty PropertyName means all properties changed, so it also runs the
            // action.
            if (e.PropertyName == sourcePropertyName || string.IsNullOrEmpty(e.PropertyName))
                action();
        });
    }

    public static LifetimeHandle Attach<TReturn>(Expression<Func<TReturn>> notifyPropertyLambda, Action<TReturn> action)
    {
        Param.RequireNotNull(notifyPropertyLambda, nameof(notifyPropertyLambda));

        MemberExpression memberExpression = (MemberExpression)notifyPropertyLambda.Body;
        string sourcePropertyName = memberExpression.Member.Name;

        INotifyPropertyChanged notify = (INotifyPropertyChanged)Expression.Lambda(memberExpression.Expression!).Compile().DynamicInvoke()!;
        // The whole lambda is compiled so that each event passes the property's current value to
        // the action.
        Func<TReturn> sourcePropertyFunc = notifyPropertyLambda.Compile();
        return Attach(notify, (s, e) =>
        {
            if (e.PropertyName == sourcePropertyName || string.IsNullOrEmpty(e.PropertyName))
                action(sourcePropertyFunc());
        });
    }
}
