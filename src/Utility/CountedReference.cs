using System.Diagnostics.CodeAnalysis;

namespace Elvatra.Common.Utility;

/// <summary>
///   Use ref counted object without having to implement
///   ref counting over and over.
/// </summary>
/// <typeparam name="T">
///   Type of reference to provide ref counted reference for. The type must implement <see cref="IDisposable"/>,
///   and its <see cref="IDisposable.Dispose"/> implementation must not throw or fail.
/// </typeparam>
public sealed class CountedReference<T> : IDisposable where T : class, IDisposable
{
   /// <summary>
   /// Rule: the reference is disposed exactly once, when referenceCount drops from 1 to 0.
   /// </summary>
   private T? reference;       // Set to null once the reference has been disposed.
   private int referenceCount; // Number of leased references, including the keep alive reference.
   private ILeasedReference<T>? keepAliveReference;   // Released when this object is disposed.
   private readonly object lockObject = new();

   #region Construction

   /// <summary>
   ///   Initializes a new instance of the <see cref="CountedReference{T}"/> class.
   /// </summary>
   /// <param name="reference">Reference that this object provides ref counting.</param>
   public CountedReference(T reference)
   {
      Param.RequireNotNull(reference, nameof(reference));

      this.reference = reference;
      // The count starts at 1 for the keep-alive lease made below, so the reference lives until
      // Dispose and every lease are released.
      referenceCount = 1;
      keepAliveReference = new LeasedReference(this);
   }

   #endregion

   #region Internal Properties

   /// <summary>
   ///   Reference count used by this object.
   /// </summary>
   internal int ReferenceCount => referenceCount;

   #endregion

   #region Methods

   /// <summary>
   ///   Attempts to lease a reference by incrementing the reference count.
   /// </summary>
   /// <returns>
   ///   Leased reference, or null if this object has been disposed.
   /// </returns>
   public ILeasedReference<T>? TryLeaseReference()
   {
      lock (lockObject)
      {
         // After Dispose no new leases are given, even if others are still alive, so the count
         // can't rise again after reaching zero.
         if (keepAliveReference is null)
         {
            // Already disposed
            return null;
         }

         referenceCount++;

         return new LeasedReference(this);
      }
   }

   /// <summary>
   ///   Leases a reference by incrementing the reference count.
   /// </summary>
   /// <returns>
   ///   Leased reference.
   /// </returns>
   /// <exception cref="ObjectDisposedException">
   ///   Object has been disposed.
   /// </exception>
   public ILeasedReference<T> LeaseReference()
   {
      var result = TryLeaseReference();
      if (result is null) ThrowObjectDisposedException();

      return result;
   }

   [DoesNotReturn]
   private void ThrowObjectDisposedException()
   {
      throw new ObjectDisposedException(GetType().FullName);
   }

   /// <summary>
   ///   Decrements reference count by one which represents a released leased reference.
   /// </summary>
   private void DecrementReferenceCount()
   {
      // Dispose is called outside the lock so that a slow or reentrant Dispose can't deadlock or
      // block other leasers.
      T? disposeReference = null;

      lock (lockObject)
      {
         // The count only drops through a lease being disposed, which happens once per lease, so a
         // count of zero here means a broken invariant.
         if (referenceCount <= 0)
         {
            // Count must always be positive here, since it starts at 1 and the
            // reference is disposed once it hits zero.
            throw new InvalidOperationException();
         }

         referenceCount--;

         if (referenceCount is 0)
         {
            // It's garbage collection time!
            disposeReference = reference;
            reference = null;
         }
      }

      disposeReference?.Dispose();
   }

   /// <summary>
   ///   Releases the one keep alive reference (if there was one).
   ///
   ///   Reference, if there are no other leased references, will be disposed at this point.
   /// </summary>
   public void Dispose()
   {
      // Taking and clearing the keep-alive under the lock makes repeated or concurrent Dispose
      // calls release it only once.
      ILeasedReference<T>? releaseKeepAlive = null;

      lock (lockObject)
      {
         releaseKeepAlive = keepAliveReference;
         keepAliveReference = null;
      }

      releaseKeepAlive?.Dispose();
   }

   #endregion

   #region Inner Class

   private sealed class LeasedReference : ILeasedReference<T>
   {
      #region Data Members
      private CountedReference<T>? countedReference;
      #endregion

      #region Construction

      public LeasedReference(CountedReference<T> countedReference)
      {
         Param.RequireNotNull(countedReference, nameof(countedReference));
         this.countedReference = countedReference;
      }

      #endregion

      #region ILeasedReference<T> (Implementation) Properties

      /// <summary>
      /// After the last lease is released, a lease that has not yet been disposed would return null
      /// here.
      /// </summary>
      public T Reference
      {
         get
         {
            if (countedReference is null) ThrowObjectDisposedException();

            return countedReference.reference!;
         }
      }

      [DoesNotReturn]
      private static void ThrowObjectDisposedException()
      {
         throw new ObjectDisposedException(typeof(LeasedReference).FullName);
      }

      #endregion

      public void Dispose()
      {
         // Interlocked.Exchange makes sure a lease decrements the count once, even if Dispose is
         // called twice or from several threads.
         Interlocked.Exchange(ref countedReference, null)?.DecrementReferenceCount();
      }
   }

   #endregion
}
