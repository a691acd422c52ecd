/*
 * Runs a caller-supplied delegate through a pluggable retry algorithm and gives back its return
 * value and out parameters with their static types restored. Each public wrapper packs its
 * arguments, in the delegate's own parameter order, into an object array and passes that array and
 * the delegate to WorkerMethodForRetrying. The worker calls the algorithm's retryMethod, which
 * takes the array by ref. It then returns a list whose element 0 is the delegate's return value
 * and whose later elements are the array entries after the call. Wrappers cast element 0 to their
 * return type and read each out parameter from its array position plus one. The algorithm and the
 * interception flag are instance state shared by every call made through the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Locks;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Model;
using Autodesk.Revit.RS.Common.ClientServer.DataContract.Message;

namespace DataStorageClient
{
   /// <summary>
   /// Every wrapper is synchronous: the caller gets its result only after retryMethod returns, or
   /// sees the exception that leaves WorkerMethodForRetrying.
   /// </summary>
   class Retry
   {   
      /// <summary>
      /// Algorithm that invokes and repeats the delegate. When it is null at call time,
      /// WorkerMethodForRetrying replaces it with a GeneralRetryAlgo built with the argument 1, and
      /// that instance is kept for later calls.
      /// </summary>
      private IRetryAlgorithm m_retryAlgo;
     
      /// <summary>
      /// When false, any exception from the retry algorithm propagates unchanged. When true, it is
      /// routed through the CentralModelException and ServiceException conversion helpers instead.
      /// </summary>
      private bool m_interceptException;

      /// <summary>
      /// interceptException defaults to false, so callers must opt in to exception conversion.
      /// retryAlgo may be null, because the default algorithm is created on first use.
      /// </summary>
      public Retry(IRetryAlgorithm retryAlgo, bool interceptException = false)
      {
         m_retryAlgo = retryAlgo;
         m_interceptException = interceptException;
      }

      /// <summary>
      /// Swapping the algorithm affects every later call on this instance. Assigning null makes the
      /// next call fall back to the default GeneralRetryAlgo.
      /// </summary>
      public IRetryAlgorithm RetryAlgorithm
      {
         get
         {
            return m_retryAlgo;
         }
         set
         {
            m_retryAlgo = value;
         }
      }

      /// <summary>
      /// Delegate shapes with out parameters are declared here because the generic Action and Func
      /// types cannot express out parameters, so the values must round-trip through the object
      /// array.
      /// </summary>
      public delegate void delVoidSTUiio<S, T, V>(S s, T t, out V v);
      /// <summary>
      /// Packs {s, t, placeholder for u}. The worker returns {null, s, t, u after the call}, so u
      /// moves from array position 2 to list index 3.
      /// </summary>
      public void RetVoidThreeDiffParamIIO<S, T, U>(delVoidSTUiio<S, T, U> del, S s, T t, out U u)
      {
         List<object> returnData = new List<object>();
         // u must be definitely assigned before it can be copied into the array. The default is
         // only a placeholder that the invoked method overwrites.
         u = default(U);
         delVoidSTUiio<S, T, U> delegateObj = del;
         object[] parameters = new object[3] { s, t, u };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         u = (U)returnData[3];
      }

      public delegate void delVoidSTTTUiiiio<S, T, U>(S s, T t, T t2, T t3, out U v);
      /// <summary>
      /// Inputs s, t, t2 and t3 fill array positions 0 to 3, so the out value at position 4 comes
      /// back at list index 5.
      /// </summary>
      public void RetVoidFiveDiffParamIIIIO<S, T, U>(delVoidSTTTUiiiio<S, T, U> del, S s, T t, T t2, T t3, out U u)
      {
         List<object> returnData = new List<object>();
         u = default(U);
         delVoidSTTTUiiiio<S, T, U> delegateObj = del;
         object[] parameters = new object[5] { s, t, t2, t3, u};
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         u = (U)returnData[5];
      }

      public delegate bool delBoolSTio<S, T>(S s, out T t);
      /// <summary>
      /// The array {s, t} becomes the list {bool result, s, t}, so t is read from index 2.
      /// Convert.ToBoolean turns a null element 0 into false rather than throwing.
      /// </summary>
      public bool RetBoolTwoDiffParamIO<S, T>(delBoolSTio<S, T> del, S s, out T t)
      {
         List<object> returnData = new List<object>();
         t = default(T);
         delBoolSTio<S, T> delegateObj = del;
         object[] parameters = new object[2] { s, t };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         t = (T)returnData[2];
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTUiio<S, T, U>(S s, T t, out U u);
      /// <summary>
      /// Same layout as RetVoidThreeDiffParamIIO, except that element 0 carries the delegate's bool
      /// result instead of null.
      /// </summary>
      public bool RetBoolThreeDiffParamIIO<S, T, U>(delBoolSTUiio<S, T, U> del, S s, T t, out U u)
      {
         List<object> returnData = new List<object>();
         u = default(U);
         delBoolSTUiio<S, T, U> delegateObj = del;
         object[] parameters = new object[3] { s, t, u };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         u = (U)returnData[3];
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTUioo<S, T, U>(S s, out T t, out U u);
      /// <summary>
      /// Both t and u are out parameters and are seeded with defaults before packing. t at position
      /// 1 returns at index 2, and u at position 2 returns at index 3.
      /// </summary>
      public bool RetBoolThreeDiffParamIOO<S, T, U>(delBoolSTUioo<S, T, U> del, S s, out T t, out U u)
      {
         List<object> returnData = new List<object>();
         t = default(T);
         u = default(U);
         delBoolSTUioo<S, T, U> delegateObj = del;
         object[] parameters = new object[3] { s, t, u };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         t = (T)returnData[2];
         u = (U)returnData[3];
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTTUUiiioo<S, T, U>(S s, T t1, T t2, out U u1, out U u2);
      /// <summary>
      /// With inputs s, t1 and t2 at positions 0 to 2, the outs u1 and u2 sit at positions 3 and 4
      /// and are read from list indices 4 and 5.
      /// </summary>
      public bool RetBoolThreeDiffParamIIIOO<S, T, U>(delBoolSTTUUiiioo<S, T, U> del, S s, T t1, T t2, out U u1, out U u2)
      {
         List<object> returnData = new List<object>();
         u1 = default(U);
         u2 = default(U);
         delBoolSTTUUiiioo<S, T, U> delegateObj = del;
         object[] parameters = new object[5] { s, t1, t2, u1, u2 };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         u1 = (U)returnData[4];
         u2 = (U)returnData[5];
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTUViiio<S, T, U, V>(S s, T t, U u, out V v);
      /// <summary>
      /// Four-slot array {s, t, u, v}. Only v is an out parameter, and it is returned at index 4.
      /// </summary>
      public bool RetBoolFourDiffParamIIIO<S, T, U, V>(delBoolSTUViiio<S, T, U, V> del, S s, T t, U u, out V v)
      {
         List<object> returnData = new List<object>();
         v = default(V);
         delBoolSTUViiio<S, T, U, V> delegateObj = del;
         object[] parameters = new object[4] { s, t, u, v };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         v = (V)returnData[4];
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate void delVoidSTUViiio<S, T, U, V>(S s, T t, U u, out V v);
      /// <summary>
      /// Void counterpart of RetBoolFourDiffParamIIIO: element 0 is ignored and only v at index 4
      /// is copied out.
      /// </summary>
      public void RetVoidFourDiffParamIIIO<S, T, U, V>(delVoidSTUViiio<S, T, U, V> del, S s, T t, U u, out V v)
      {
         List<object> returnData = new List<object>();
         v = default(V);
         delVoidSTUViiio<S, T, U, V> delegateObj = del;
         object[] parameters = new object[4] { s, t, u, v };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         v = (V)returnData[4];
      }

      public delegate bool delBoolSTUViooo<S, T, U, V>(S s, out T t, out U u, out V v);
      /// <summary>
      /// Every parameter after s is an out value, so positions 1, 2 and 3 are copied back from list
      /// indices 2, 3 and 4.
      /// </summary>
      public bool RetBoolFourDiffParamIOOO<S, T, U, V>(delBoolSTUViooo<S, T, U, V> del, S s, out T t, out U u, out V v)
      {
         List<object> returnData = new List<object>();
         t = default(T);
         u = default(U);
         v = default(V);
         delBoolSTUViooo<S, T, U, V> delegateObj = del;
         object[] parameters = new object[4] { s, t, u, v };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         t = (T)returnData[2];
         u = (U)returnData[3];
         v = (V)returnData[4];
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTUVVWiiiiio<S, T, U, V, W>(S s, T t, U u, V v1, V v2, out W w);
      /// <summary>
      /// Six arguments. The single out value w is last at position 5, so it is taken from index 6.
      /// </summary>
      public bool RetBoolSixDiffParamIIIIIO<S, T, U, V, W>(delBoolSTUVVWiiiiio<S, T, U, V, W> del, S s, T t, U u, V v1, V v2, out W w)
      {
         List<object> returnData = new List<object>();
         w = default(W);
         delBoolSTUVVWiiiiio<S, T, U, V, W> delegateObj = del;
         object[] parameters = new object[6] { s, t, u, v1, v2, w };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         w = (W)returnData[6];
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTUVVWXiiiiiio<S, T, U, V, W, X>(S s, T t, U u, V v1, V v2, W w, out X x);
      /// <summary>
      /// Seven arguments with x last at position 6, so x is read from index 7.
      /// </summary>
      public bool RetBoolSixDiffParamIIIIIIO<S, T, U, V, W, X>(delBoolSTUVVWXiiiiiio<S, T, U, V, W, X> del, S s, T t, U u, V v1, V v2, W w, out X x)
      {
         List<object> returnData = new List<object>();
         x = default(X);
         delBoolSTUVVWXiiiiiio<S, T, U, V, W, X> delegateObj = del;
         object[] parameters = new object[7] { s, t, u, v1, v2, w, x };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         x = (X)returnData[7];
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTUUViiooo<S, T, U, V>(S s, T t, out U u, out U u2, out V v);
      /// <summary>
      /// Inputs s and t occupy positions 0 and 1. The three outs u1, u2 and v follow at positions 2
      /// to 4 and come back at indices 3 to 5.
      /// </summary>
      public bool RetBoolFiveDiffParamIIOOO<S, T, U, V>(delBoolSTUUViiooo<S, T, U, V> del, S s, T t, out U u1, out U u2, out V v)
      {
         List<object> returnData = new List<object>();
         u1 = default(U);
         u2 = default(U);
         v = default(V);
         delBoolSTUUViiooo<S, T, U, V> delegateObj = del;
         object[] parameters = new object[5] { s, t, u1, u2, v };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         u1 = (U)returnData[3];
         u2 = (U)returnData[4];
         v = (V)returnData[5];
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate LockStatus delLockStatusSTUV<S, T, U, V>(S s, T t, U u, out V v);
      /// <summary>
      /// Element 0 is unboxed directly to LockStatus, so the delegate must return a LockStatus
      /// value. v at position 3 is read from index 4.
      /// </summary>
      public LockStatus RetLockStatusFourDiffParamIIIO<S, T, U, V>(delLockStatusSTUV<S, T, U, V> del, S s, T t, U u, out V v)
      {
         List<object> returnData = new List<object>();
         v = default(V);
         delLockStatusSTUV<S, T, U, V> delegateObj = del;
         object[] parameters = new object[4] { s, t, u, v };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         v = (V)returnData[4];
         return (LockStatus)returnData[0];
      }

      public delegate LockStatus delLockStatusRSTUV<R, S, T, U, V>(R r, S s, T t, U u, out V v);
      /// <summary>
      /// Five arguments r, s, t, u, v. v at position 4 returns at index 5, and element 0 is unboxed
      /// as LockStatus.
      /// </summary>
      public LockStatus RetLockStatusFiveDiffParamIIIIO<R, S, T, U, V>(delLockStatusRSTUV<R, S, T, U, V> del, R r, S s, T t, U u, out V v)
      {
         List<object> returnData = new List<object>();
         v = default(V);
         delLockStatusRSTUV<R, S, T, U, V> delegateObj = del;
         object[] parameters = new object[5] { r, s, t, u, v };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         v = (V)returnData[5];
         return (LockStatus)returnData[0];
      }

      public delegate ValidationStatus delValStatSTio<S, T>(S s, out T t);
      /// <summary>
      /// The ValidationStatus result is at index 0, and the out t from array position 1 is at index
      /// 2.
      /// </summary>
      public ValidationStatus RetValidationStatusTwoDiffParamIO<S, T>(delValStatSTio<S, T> del, S s, out T t)
      {
         List<object> returnData = new List<object>();
         t = default(T);
         delValStatSTio<S, T> delegateObj = del;
         object[] parameters = new object[2] { s, t };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         t = (T)returnData[2];
         return (ValidationStatus)returnData[0];
      }

      public delegate List<R> delGenericListSTUiioo<R, S, T, U, V>(S s, T t, out U u, out V v);
      /// <summary>
      /// Both outs sit after the two inputs, at positions 2 and 3, so they are read from indices 3
      /// and 4. The cast to List&lt;R&gt; yields null if the delegate returned null.
      /// </summary>
      public List<R> RetGenericListFourDiffParamIIOO<R, S, T, U, V>(delGenericListSTUiioo<R, S, T, U, V> del, S s, T t, out U u, out V v)
      {
         u = default(U);
         v = default(V);
         delGenericListSTUiioo<R, S, T, U, V> delegateObj = del;
         List<object> returnData;
         object[] parameters = new object[4] { s, t, u, v };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         u = (U)returnData[3];
         v = (V)returnData[4];
         return (List<R>)returnData[0];
      }

      public delegate ServerStatisticsResponseMessage delServerStatisticsResponseMessageSTUiii<S, T, U>(S s, T t, U u);
      /// <summary>
      /// There are no out parameters, so only element 0 of the worker's list is used and the
      /// appended arguments are discarded.
      /// </summary>
      public ServerStatisticsResponseMessage RetServerStatisticsResponseMessageParamIII<S, T, U>(delServerStatisticsResponseMessageSTUiii<S,T,U> del, S s, T t, U u)
      {
         delServerStatisticsResponseMessageSTUiii<S, T, U> delegateObj = del;
         object[] parameters = new object[3] { s, t, u };
         return (ServerStatisticsResponseMessage)WorkerMethodForRetrying(delegateObj, parameters)[0];
      }

      public delegate bool delBoolSi<S>(S s);
      /// <summary>
      /// Single-argument form: the list is {result, s}, and only the result is read.
      /// </summary>
      public bool RetBoolOneParamI<S>(delBoolSi<S> del, S s)
      {
         List<object> returnData = new List<object>();
         delBoolSi<S> delegateObj = del;
         object[] parameters = new object[1] { s };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTii<S, T>(S s, T t);
      public bool RetBoolTwoDiffParamII<S, T>(delBoolSTii<S, T> del, S s, T t)
      {
         List<object> returnData = new List<object>();
         delBoolSTii<S, T> delegateObj = del;
         object[] parameters = new object[2] { s, t };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTTiii<S, T>(S s, T t1, T t2);
      /// <summary>
      /// Both T arguments are inputs, so nothing after element 0 needs to be copied back.
      /// </summary>
      public bool RetBoolTwoDiffParamIII<S, T>(delBoolSTTiii<S, T> del, S s, T t1, T t2)
      {
         List<object> returnData = new List<object>();
         delBoolSTTiii<S, T> delegateObj = del;
         object[] parameters = new object[3] { s, t1, t2 };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate bool delBoolSTTTTiiiii<S, T>(S s, T t1, T t2, T t3, T t4);
      /// <summary>
      /// T appears four times in the signature, but all five values are inputs, so only element 0
      /// is read back.
      /// </summary>
      public bool RetBoolTwoDiffParamIIIII<S, T>(delBoolSTTTTiiiii<S, T> del, S s, T t1, T t2, T t3, T t4)
      {
         List<object> returnData = new List<object>();
         delBoolSTTTTiiiii<S, T> delegateObj = del;
         object[] parameters = new object[5] { s, t1, t2, t3, t4 };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return Convert.ToBoolean(returnData[0]);
      }

      public delegate int delIntSTii<S, T>(S s, T t);
      /// <summary>
      /// Convert.ToInt32 converts the boxed result, and a null return becomes 0.
      /// </summary>
      public int RetIntTwoDiffParamII<S, T>(delIntSTii<S, T> del, S s, T t)
      {
         List<object> returnData = new List<object>();
         delIntSTii<S, T> delegateObj = del;
         object[] parameters = new object[2] { s, t };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return Convert.ToInt32(returnData[0]);
      }

      public delegate string delStringSTUiii<S, T, U>(S s, T t, U u);
      /// <summary>
      /// A direct reference cast, so a null return from the delegate reaches the caller as null.
      /// </summary>
      public string RetStringThreeDiffParamIII<S, T, U>(delStringSTUiii<S, T, U> del, S s, T t, U u)
      {
         List<object> returnData = new List<object>();
         delStringSTUiii<S, T, U> delegateObj = del;
         object[] parameters = new object[3] { s, t, u };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return (string)returnData[0];
      }

      public delegate ModelIdentity delModelIdentitySTUTiiii<S, T, U>(S s, T t1, U u, T t2);
      /// <summary>
      /// Array order follows the delegate's parameter order s, t1, u, t2 exactly, because the
      /// values are handed to the invocation by position, not by type.
      /// </summary>
      public ModelIdentity RetModelIdentityThreeDiffParamIIII<S, T, U>(delModelIdentitySTUTiiii<S, T, U> del, S s, T t1, U u, T t2)
      {
         List<object> returnData = new List<object>();
         delModelIdentitySTUTiiii<S, T, U> delegateObj = del;
         object[] parameters = new object[4] { s, t1, u, t2 };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return (ModelIdentity)returnData[0];
      }

      public delegate LockStatus delLockStatusST<S, T>(S s, T t);
      /// <summary>
      /// Two inputs; the LockStatus result is unboxed from element 0.
      /// </summary>
      public LockStatus RetLockStatusTwoDiffParamII<S, T>(delLockStatusST<S, T> del, S s, T t)
      {
         List<object> returnData = new List<object>();
         delLockStatusST<S, T> delegateObj = del;
         object[] parameters = new object[2] { s, t };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return (LockStatus)returnData[0];
      }

      public delegate LockStatus delLockStatusSTV<S, T, V>(S s, T t, V v);
      public LockStatus RetLockStatusThreeDiffParamIII<S, T, V>(delLockStatusSTV<S, T, V> del, S s, T t, V v)
      {
         List<object> returnData = new List<object>();
         delLockStatusSTV<S, T, V> delegateObj = del;
         object[] parameters = new object[3] { s, t, v };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return (LockStatus)returnData[0];
      }

      public delegate ValidationStatus delValStatSTUioi<S, T, U>(S s, out T t, U u);
      /// <summary>
      /// The out t sits between inputs at position 1 and is still recovered from index 2. The
      /// trailing input u is never read back.
      /// </summary>
      public ValidationStatus RetValidationStatusThreeDiffParamIOI<S, T, U>(delValStatSTUioi<S, T, U> del, S s, out T t, U u)
      {
         List<object> returnData = new List<object>();
         t = default(T);
         delValStatSTUioi<S, T, U> delegateObj = del;
         object[] parameters = new object[3] { s, t, u };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         t = (T)returnData[2];
         return (ValidationStatus)returnData[0];
      }

      public delegate DataFormatVersion delDataFormatVersionSTii<S, T>(S s, T t);
      /// <summary>
      /// The DataFormatVersion result is cast straight from element 0; the two inputs are not read
      /// back.
      /// </summary>
      public DataFormatVersion RetDataFormatVersionTwoDiffParamII<S, T>(delDataFormatVersionSTii<S, T> del, S s, T t)
      {
         List<object> returnData = new List<object>();
         delDataFormatVersionSTii<S, T> delegateObj = del;
         object[] parameters = new object[2] { s, t };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return (DataFormatVersion)returnData[0];
      }

      public delegate IsModelLockedByAdminResponseMessage delIsModelLockedByAdminResponseMessageSTii<S, T>(S s, T t);
      /// <summary>
      /// Only the response message at element 0 is returned; the arguments appended after it are
      /// unused.
      /// </summary>
      public IsModelLockedByAdminResponseMessage RetIsModelLockedByAdminResponseMessageTwoDiffParamII<S, T>(delIsModelLockedByAdminResponseMessageSTii<S, T> del, S s, T t)
      {
         List<object> returnData = new List<object>();
         delIsModelLockedByAdminResponseMessageSTii<S, T> delegateObj = del;
         object[] parameters = new object[2] { s, t };
         returnData = WorkerMethodForRetrying(delegateObj, parameters);
         return (IsModelLockedByAdminResponseMessage)returnData[0];
      }

      /// <summary>
      /// Actions have no return value, so element 0 of the worker's list is null and the whole list
      /// is ignored. Only exceptions reach the caller.
      /// </summary>
      public void ActWith1Params<S>(Action<S> del, S s)
      {
         Action<S> delegateObj = del;
         object[] parameters = new object[1] { s };
         WorkerMethodForRetrying(delegateObj, parameters);
      }

      public void ActWith2Params<S, T>(Action<S, T> del, S s, T t)
      {
         Action<S, T> delegateObj = del;
         object[] parameters = new object[2] { s, t };
         WorkerMethodForRetrying(delegateObj, parameters);
      }

      /// <summary>
      /// Same pattern with four inputs. The array order must match Action&lt;S, T, U, V&gt;
      /// exactly.
      /// </summary>
      public void ActWith4Params<S, T, U, V>(Action<S, T, U, V> del, S s, T t, U u, V v)
      {
         Action<S, T, U, V> delegateObj = del;
         object[] parameters = new object[4] { s, t, u, v };
         WorkerMethodForRetrying(delegateObj, parameters);
      }

      public void ActWith6Params<S, T, U, V, W, X>(Action<S, T, U, V, W, X> del, S s, T t, U u, V v, W w, X x)
      {
         Action<S, T, U, V, W, X> delegateObj = del;
         object[] parameters = new object[6] { s, t, u, v, w, x };
         WorkerMethodForRetrying(delegateObj, parameters);
      }

      /// <summary>
      /// Func forms return only element 0 cast to R. They have no out parameters, so the array
      /// contents after the call are not needed.
      /// </summary>
      public R FuncWith1Params<R, S>(Func<S, R> del, S s)
      {
         Func<S, R> delegateObj = del;
         object[] parameters = new object[1] { s };
         return (R)WorkerMethodForRetrying(delegateObj, parameters)[0];
      }

      public R FuncWith2Params<R, S, T>(Func<S, T, R> del, S s, T t)
      {
         Func<S, T, R> delegateObj = del;
         object[] parameters = new object[2] { s, t };
         return (R)WorkerMethodForRetrying(delegateObj, parameters)[0];
      }

      public R FuncWith3Params<R, S, T, U>(Func<S, T, U, R> del, S s, T t, U u)
      {
         Func<S, T, U, R> delegateObj = del;
         object[] parameters = new object[3] { s, t, u };
         return (R)WorkerMethodForRetrying(delegateObj, parameters)[0];
      }

      public R FuncWith4Params<R, S, T, U, V>(Func<S, T, U, V, R> del, S s, T t, U u, V v)
      {
         Func<S, T, U, V, R> delegateObj = del;
         object[] parameters = new object[4] { s, t, u, v };
         return (R)WorkerMethodForRetrying(delegateObj, parameters)[0];
      }

      public R FuncWith5Params<R, S, T, U, V, W>(Func<S, T, U, V, W, R> del, S s, T t, U u, V v, W w)
      {
         Func<S, T, U, V, W, R> delegateObj = del;
         object[] parameters = new object[5] { s, t, u, v, w };
         return (R)WorkerMethodForRetrying(delegateObj, parameters)[0];
      }

      /// <summary>
      /// Largest Func arity here: six arguments, with the result still at index 0.
      /// </summary>
      public R FuncWith6Params<R, S, T, U, V, W, X>(Func<S, T, U, V, W, X, R> del, S s, T t, U u, V v, W w, X x)
      {
         Func<S, T, U, V, W, X, R> delegateObj = del;
         object[] parameters = new object[6] { s, t, u, v, w,x };
         return (R)WorkerMethodForRetrying(delegateObj, parameters)[0];
      }
      
      /// <summary>
      /// This method will return a list of values from the method that ge passed. The first 
      /// element of the return list will be the method return (if any) and the rest of the values 
      /// will be the "out put" params of the method if any.
      /// </summary>
      /// <param name="list"> The parameters must in the order in which the method expects.
      /// The Function/Action will be invoked with the same list of values.
      /// E.g.:  A method with the following signature: void MyMethodWith5Params(int a, out String s, bool b, out int i, out long l) will 
      /// need the following values "new List<object> { theInputInt, outputString, theInputBool, outputInt, outputLong }".
      /// Pay attention to the fact that the values for the out put params are not set because that would be  pointless (as they will 
      /// be replaced when the method is invoked). The values for the input params (a and b in the above example) however need to be set.
      /// In this specific example the created method handler will retrieve 5 values from the list, 3 for the input parameters and 2 for the output ones.
      /// </param> 
      private List<object> WorkerMethodForRetrying(MulticastDelegate del, params object[] list)
      {
         object returnedObject = null;
         // Lazy default: an instance created with a null algorithm, or whose RetryAlgorithm was
         // set to null, gets a GeneralRetryAlgo built with 1 here and keeps it for later calls.
         if (m_retryAlgo == null)
         {
            m_retryAlgo = new GeneralRetryAlgo(1);
         }
         try
         {
            // list is passed by ref, so the algorithm may replace the array. The loop below reads
            // whichever array list refers to after the call, and that is how out values written
            // during invocation reach the caller.
            returnedObject = m_retryAlgo.retryMethod(del, ref list);
         }
         catch (Exception e)
         {
            if (m_interceptException == true)
            {
               // if the exception can be transformed to managed exception, it will be thrown in CreateServiceOrServiceCommunicationException
               if (!DataStorageClient.Exceptions.CentralModelException.CreateCentralModelException(e) && !DataStorageClient.Exceptions.ServiceException.CreateServiceOrServiceCommunicationException(e))
               {
                  // Reached only when neither helper recognizes the exception.
                  // CreateCentralModelException throws a mapped CentralModelException subtype,
                  // throws CentralModelMissingException for ServerModelMissingException, or
                  // returns false. Because && short-circuits, the ServiceException helper runs
                  // only after that false.
                  throw new Exceptions.ServiceException("The current FaultException do not have corresponding managed exception. Please check if it is implemented.");
               }
            }
            else
            {
               // Without interception, throw; rethrows the original exception with its stack trace
               // intact.
               throw;
            }
         }
         // Index 0 always holds the delegate's return value, which is null for void delegates and
         // Actions, so parameter values start at index 1.
         List<object> returnData = new List<object>();
         returnData.Add(returnedObject);
         
         // A null array, possible because it comes back by ref from the algorithm, yields a
         // one-element list holding only the return value.
         if (list != null)
         {
            // GetLength(0) is the length of this one-dimensional array. For example, a post-call
            // array {s, t, u} produces the list {ret, s, t, u}.
            for (int i = 0; i < list.GetLength(0); i++)
            {
               returnData.Add(list.GetValue(i));
            }
         }
         return returnData;
      }
   }
}
