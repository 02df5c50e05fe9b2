/*
 * Wraps an IComparer so that, while an item is tracked, a comparison involving it in which the
 * other value sorts lower records that other value. A caller sets the tracked item, runs an
 * operation that compares it, such as a sorted insert, reads HasLower and LastLower, then clears
 * the tracking.
 */
using System;
using System.Collections.Generic;

namespace Ixtarex.Collections{
public class TrackingComparer<T> : ITrackingComparer<T>
{
    T trackedItem;
    T lastLower;
    bool hasLower;
    bool track;

    IEqualityComparer<T> equalityComparer;
    IComparer<T> comparer;

    public TrackingComparer (IComparer<T> comparer=null, IEqualityComparer<T> equalityComparer=null)
    {
        this.comparer = comparer ?? Comparer<T>.Default;
        this.equalityComparer = equalityComparer ?? EqualityComparer<T>.Default;
    }

    public static TrackingComparer<T> Default{
        get {
            return new TrackingComparer<T>();
        }
    }
        
    public void SetTrackedItem(T value) {
        this.trackedItem= value;
        this.lastLower = default(T);
        this.hasLower = false;
        // A null item turns tracking off, so no lower value is recorded.
        this.track = value != null;
    }

    public void ClearTrackedItem(){
        this.trackedItem = default(T);
        this.lastLower = default(T);
        this.hasLower = false;
        this.track = false;
    }

    public T LastLower{ 
        get{
            return lastLower;
        }
    }

    public bool HasLower{
        get {
            return hasLower;
        }
    }

    public int Compare(T x, T y) {
        var result = comparer.Compare (x, y);
        if (track) {
            // Example: tracking 5, Compare(5,3) records 3 and Compare(2,5) records 2; each match
            // overwrites the previous one, so the last such comparison wins.
            if (result > 0 && equalityComparer.Equals (x, trackedItem)) {
                hasLower = true;
                lastLower = y;
            } else if (result < 0 && equalityComparer.Equals (y, trackedItem)) {
                hasLower = true;
                lastLower = x;
            }

        }
        return result;
    }


}
}
