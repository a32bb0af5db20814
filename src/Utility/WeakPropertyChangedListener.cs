using System.ComponentModel;
using System.Linq.Expressions;

namespace Elvatra.Common.Utility;

public partial class WeakPropertyChangedListener
    : IWeakListener
{
    private INotifyPropertyChanged? notify;
    private WeakReference? weakReferenceToHandler;

    /// <summary>
    /// The lambda body must be a member access on an INotifyPropertyChanged instance, such as ()
    /// =&gt; vm.Name; any other shape fails the cast.
    /// </summary>
    public static LifetimeHandle Attach<TReturn>(Expression<Func<TReturn>> notifyPropertyLambda, Action action)
    {
        Param.RequireNotNull(notifyPropertyLambda, nameof(notifyPropertyLambda));

        MemberExpression memberExpression = (MemberExpression)notifyPropertyLambda.Body;
        string sourcePropertyName = memberExpression.Member.Name;

        INotifyPropertyChanged notify = (INotifyPropertyChanged)memberExpression.Expression!.Evaluate();
        return Attach(notify, (s, e) =>
        {
            // A null or empty property name means all properties changed, so the action runs for
            // it as well.
            if (e.PropertyName == sourcePropertyName || string.IsNullOrEmpty(e.PropertyName))
                action();
        });
    }

    public static LifetimeHandle Attach<TReturn>(Expression<Func<TReturn>> notifyPropertyLambda, Action<TReturn> action)
    {
        Param.RequireNotNull(notifyPropertyLambda, nameof(notifyPropertyLambda));

        MemberExpression memberExpression = (MemberExpression)notifyPropertyLambda.Body;
        string sourcePropertyName = memberExpression.Member.Name;

        // The owning object is evaluated once, at attach time; replacing it later does not move
        // the subscription.
        INotifyPropertyChanged notify = (INotifyPropertyChanged)Expression.Lambda(memberExpression.Expression!).Compile().DynamicInvoke()!;
        // The compiled lambda re-reads the property on every notification, so the action receives
        // the current value.
        Func<TReturn> sourcePropertyFunc = notifyPropertyLambda.Compile();
        return Attach(notify, (s, e) =>
        {
            if (e.PropertyName == sourcePropertyName || string.IsNullOrEmpty(e.PropertyName))
                action(sourcePropertyFunc());
        });
    }
}
