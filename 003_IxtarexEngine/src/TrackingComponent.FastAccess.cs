/*
 * Gives token-based read and write access to the fifteen members of TrackingComponent listed in
 * the token table, through the IFastAccess interface. GetFastAccessToken turns a FastTokenKey
 * (type name plus member name) into an integer whose low bits are the member number and whose bits
 * from 24 upward hold a level; a key it does not know is handed to Component.GetFastToken with the
 * level raised by one. SetFastValue and GetFastValue take a member number and a level, handle
 * level 0 with a switch whose case numbers must match the table, and pass any other level to the
 * base class with one less. The table is a static dictionary built on first use and shared by all
 * instances.
 */
using System;

namespace Ixtarex.Engine
{

    public partial class TrackingComponent : Ixtarex.Aspects.IFastAccess
    {

        /// <summary>
        /// Each case casts the boxed value to the member's exact type, so a value of another type
        /// throws InvalidCastException, and a null for a DateTime, bool, int or enum member throws
        /// NullReferenceException while unboxing.
        /// </summary>
        void Ixtarex.Aspects.IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level == 0)
            {
                switch (token)
                {
                    case 1:
                        nextSendDate = (((System.DateTime)(value)));
                        break;
                    case 2:
                        pendingPackages = (((System.Collections.Generic.Queue<Ixtarex.Engine.EtsRequestMessage>)(value)));
                        break;
                    case 3:
                        crms = (((System.Collections.Generic.List<Ixtarex.Engine.CRMComponent>)(value)));
                        break;
                    case 4:
                        profiles = (((System.Collections.Generic.List<Ixtarex.Engine.ProfileComponent>)(value)));
                        break;
                    case 5:
                        storage = (((Ixtarex.Engine.LocalStorageComponent)(value)));
                        break;
                    case 6:
                        lastCrmData = (((System.String)(value)));
                        break;
                    case 7:
                        friendListChangeTracked = (((System.Boolean)(value)));
                        break;
                    case 8:
                        nextInventoryStatus = (((Ixtarex.Engine.TrackingComponent.BaseInventoryTrigger)(value)));
                        break;
                    case 9:
                        DisableServerTracking = (((System.Boolean)(value)));
                        break;
                    case 10:
                        MaxEventsPerPackage = (((System.Int32)(value)));
                        break;
                    case 11:
                        MinSecondsIntervalPerPackage = (((System.Int32)(value)));
                        break;
                    case 12:
                        ServerEntityType = (((System.String)(value)));
                        break;
                    case 13:
                        RetryOnServerFailure = (((System.Boolean)(value)));
                        break;
                    case 14:
                        // This goes through the property setter, so it changes nextSendDate: false
                        // sets it to MinValue, and true schedules a send one
                        // MinSecondsIntervalPerPackage from now.
                        IsQueuedTrackingEnabled = (((System.Boolean)(value)));
                        break;
                    case 15:
                        IsTrackingPeripheralUsage = (((System.Boolean)(value)));
                        break;
                    default:
                        // At level 0, any token outside 1 to 15 is rejected with
                        // FastAccessException.
                        throw new Ixtarex.Aspects.FastAccessException(token);
                }
            }
            else
            {
                // Levels above 0 address a member declared higher in the class chain; each hop
                // removes one, so level 2 arrives at the base class as level 1.
                base.SetBaseFastValue(token, level - 1, value);
            }

        }

        /// <summary>
        /// Value-type members come back boxed, so callers must unbox to the exact type; the
        /// numbering mirrors SetFastValue.
        /// </summary>
        object Ixtarex.Aspects.IFastAccess.GetFastValue(int token, int level)
        {
            if (level == 0)
            {
                switch (token)
                {
                    case 1:
                        return nextSendDate;
                    case 2:
                        return pendingPackages;
                    case 3:
                        return crms;
                    case 4:
                        return profiles;
                    case 5:
                        return storage;
                    case 6:
                        return lastCrmData;
                    case 7:
                        return friendListChangeTracked;
                    case 8:
                        return nextInventoryStatus;
                    case 9:
                        return DisableServerTracking;
                    case 10:
                        return MaxEventsPerPackage;
                    case 11:
                        return MinSecondsIntervalPerPackage;
                    case 12:
                        return ServerEntityType;
                    case 13:
                        return RetryOnServerFailure;
                    case 14:
                        // Computed on each read as nextSendDate != DateTime.MinValue, so token 14
                        // reads the state derived from nextSendDate rather than a stored flag.
                        return IsQueuedTrackingEnabled;
                    case 15:
                        return IsTrackingPeripheralUsage;
                    default:
                        throw new Ixtarex.Aspects.FastAccessException(token);
                }
            }
            else
            {
                return base.GetBaseFastValue(token, level - 1);
            }
        }

        /// @cond HIDDEN_SYMBOLS
        private static System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, Int32> fastTokenIndices = null;

        /// <summary>
        /// Synchronized on a static method locks on the type, so two first calls cannot both build
        /// the dictionary; later lookups also run under that lock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        protected static System.Int32 GetFastAccessToken(Ixtarex.Aspects.FastTokenKey fastTokenKey, Int32 level)
        {
            if (fastTokenIndices == null)
            {
                fastTokenIndices = new System.Collections.Generic.Dictionary<Ixtarex.Aspects.FastTokenKey, System.Int32>(15) {
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "nextSendDate"), 1},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "pendingPackages"), 2},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "crms"), 3},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "profiles"), 4},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "storage"), 5},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "lastCrmData"), 6},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "friendListChangeTracked"), 7},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "nextInventoryStatus"), 8},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "DisableServerTracking"), 9},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "MaxEventsPerPackage"), 10},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "MinSecondsIntervalPerPackage"), 11},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "ServerEntityType"), 12},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "RetryOnServerFailure"), 13},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "IsQueuedTrackingEnabled"), 14},
{new Ixtarex.Aspects.FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.TrackingComponent", "IsTrackingPeripheralUsage"), 15}                };
            }

            Int32 i;
            // For example, the key for crms maps to 3, giving 3 at level 0 and 3 | (1 << 24) =
            // 16777219 at level 1; a key missing from the table goes to Component.GetFastToken
            // with level + 1 instead.
            if (!fastTokenIndices.TryGetValue(fastTokenKey, out i))
            {
                return Ixtarex.Engine.Component.GetFastToken(fastTokenKey, level + 1);
            }
            else
                return i | ((level) << 24);
        }
        /// @endcond
    }
}
