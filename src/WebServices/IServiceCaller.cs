/*
 * Invokes members of a service type described by expression trees, so the call is passed as data
 * rather than run directly. The overloads cover synchronous results, void calls, Task<T> results
 * and plain Task calls, each cancellable through an optional token.
 */
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Elvatra.Common.WebServices;

    public interface IServiceCaller<TService>
    {
        Task<TRet?> CallAsync<TRet>(Expression<Func<TService, TRet?>> expression,
            CancellationToken cancellationToken = default);

        Task CallAsync(Expression<Action<TService>> expression, CancellationToken cancellationToken = default);

        Task<TRet?> CallAsync<TRet>(Expression<Func<TService, Task<TRet?>>> expression,
            CancellationToken cancellationToken = default);

        Task CallAsync(Expression<Func<TService, Task>> expression, CancellationToken cancellationToken = default);
    }
