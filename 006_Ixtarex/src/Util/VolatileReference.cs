/*
 * Lets a holder keep following an object that announces its replacement. ChangeReference tells an
 * old IVolatileObject about its successor, and each VolatileReference listens to its target's
 * ReferenceChanged event and switches to the event's new value.
 */
namespace Ixtarex.Util
{
    public static class VolatileReference
    {
        public static VolatileReference<T> Create<T>(T reference) where T : class
        {
            return new VolatileReference<T>(reference);
        }

        public static void ChangeReference<T>(T oldReference, T newReference) where T : class
        {
            if (oldReference != null &&
                oldReference is IVolatileObject)
            {
                ((IVolatileObject)oldReference).OnReferenceChanged(newReference);
            }
        }
    }

    public class VolatileReference<T> where T : class
    {
        public VolatileReference(T reference)
        {
            this.reference = reference;
            if (reference != null &&
                reference is IVolatileObject)
            {
                ((IVolatileObject)reference).ReferenceChanged += reference_ReferenceChanged;
            }
        }

        /// <summary>
        /// Unsubscribing from the old target before switching keeps the handler on one object only;
        /// the new value is cast to T, may be null, and is then watched in turn for further
        /// replacements.
        /// </summary>
        void reference_ReferenceChanged(object sender, ValueChangedEventArgs<object> e)
        {
            if (reference != null &&
                reference is IVolatileObject)
            {
                ((IVolatileObject)reference).ReferenceChanged -= reference_ReferenceChanged;
            }
            reference = (T)e.NewValue;
            if (reference != null &&
                reference is IVolatileObject)
            {
                ((IVolatileObject)reference).ReferenceChanged += reference_ReferenceChanged;
            }
        }

        private T reference;
        public T Reference
        {
            get
            {
                return reference;
            }
        }
    }
}
