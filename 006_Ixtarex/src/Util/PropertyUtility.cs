/*
 * Attributes that annotate properties for presentation: one carries a color string, one an alpha
 * flag and one is a plain marker. Two more name another member whose Boolean value gates enabling
 * or visibility.
 */
using System;

namespace Ixtarex.Util
{
    [AttributeUsage( AttributeTargets.Property )]
    public class AxisBoxAttribute : Attribute
    {
        public AxisBoxAttribute()
        {
        }

        public String Color { get; set; }
    }

    [AttributeUsage( AttributeTargets.Property )]
    public class ColorAttribute : Attribute
    {
        public ColorAttribute()
        {
            // Without an argument, alpha is allowed.
            AllowAlpha = true;
        }

        public ColorAttribute( Boolean allowAlpha )
        {
            AllowAlpha = allowAlpha;
        }

        public Boolean AllowAlpha { get; set; }
    }

    [AttributeUsage( AttributeTargets.Property )]
    public class NodeNameAttribute : Attribute
    {
        public NodeNameAttribute()
        {
        }
    }

    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field )]
    public class EnabledIfAttribute : Attribute
    {
        public EnabledIfAttribute( String propertyName )
        {
            PropertyName = propertyName;
        }

        public String PropertyName { get; set; }

        private Boolean IsEnabled( Object instance )
        {
            // Reads the named member of the given instance through the cached PropertyReference
            // lookup by runtime type and unboxes it, so that member must hold a Boolean; a null or
            // any other value makes the cast throw.
            return (Boolean) PropertyReference.GetLocalValue( instance, PropertyName );
        }
    }

    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field )]
    public class VisibleIfAttribute : Attribute
    {
        public VisibleIfAttribute( String propertyName )
        {
            PropertyName = propertyName;
        }

        public String PropertyName { get; set; }

        private Boolean IsVisible( Object instance )
        {
            // Same lookup and Boolean rule as EnabledIfAttribute.
            return (Boolean) PropertyReference.GetLocalValue( instance, PropertyName );
        }
    }
}
