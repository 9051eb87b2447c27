using System;
using System.Collections.Generic;

namespace Ixdevia.Enterprise.OnlinePatch.UpgradeService
{
  /// <summary>
  /// provides a collection that is synchronisable across multiple threads with a built in predicate-based delete function
  /// </summary>
  /// <typeparam name="T">the generic object of this sync collection</typeparam>
  public class SyncCollection<T>
  {
    readonly object _syncRoot = new object();
    private readonly List<T> _innerCollection = new List<T>();

    public int Count {
      // Read without the lock, so the value may be stale while another thread changes the list.
      get { return _innerCollection.Count; }
    }

    /// <summary>
    /// Allows an action to be performed with all items within the sync collection
    /// </summary>
    /// <param name="action"></param>
    public void ForEach(Action<T> action) {
      lock (_syncRoot) {
        // The action runs under the lock; it must not call back into this collection from another
        // thread, or it may deadlock.
        foreach (var x in _innerCollection) 
          action(x);
      }
    }

    /// <summary>
    /// Performs the provided predicate on all items within the collection and deletes those that return true
    /// </summary>
    /// <param name="predicate"></param>
    public void RemoveWhere(Func<T, bool> predicate) {
      lock (_syncRoot) {
        int pos = 0;
        while (pos < _innerCollection.Count) {
          // Index only advances when nothing is removed, so adjacent matches are all removed.
          if (predicate(_innerCollection[pos])) 
            _innerCollection.RemoveAt(pos);
          else 
            pos++;
        }
      }
    }

    /// <summary>
    /// Add an item to the sync collection if not already existent
    /// </summary>
    /// <param name="value">The value to add if not contained in the list</param>
    /// <returns>True if the value was inserted, false otherwise</returns>
    public bool Add(T value) {
      lock (_syncRoot) {
        // Uses default equality, so duplicates are rejected by Equals, not by reference unless T
        // is a class without overrides.
        if (_innerCollection.Contains(value))
          return false;

        _innerCollection.Add(value);
        return true;
      }
    }
  }
}
