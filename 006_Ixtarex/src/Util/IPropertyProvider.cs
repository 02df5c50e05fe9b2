using System;
using System.Collections.Generic;

namespace Ixtarex.Util
{
    /// <summary>
    /// Name-based access to an object's properties, for editors and similar generic tools.
    /// </summary>
    public interface IPropertyProvider
    {

        /// <summary>
        /// Return all the properties names in the object.
        /// </summary>
        /// <returns></returns>
        IEnumerable<string> GetPropertyNames();

        /// <summary>
        /// The IPropertyProvider returns the PropertyNames in the object and attributes pertaining to those properties.
        /// However, an object that provides a different kind of object than the one wrapping this class may not want to provide decorations. 
        /// In that case, HasEditor returns true for all properties, when this function returns false.
        /// </summary>
        /// <returns>True when undecorated properties are known to exist.</returns>
        bool ProvidesAllUnknownProperties();

        /// <summary>
        /// Checks if an object has a property.
        /// Static properties should return false.
        /// </summary>
        /// <param name="name">The property name</param>
        /// <returns>True if the object has a property with name: @name. Static properties should return false.</returns>
        bool HasProperty(string name);

        /// <summary>
        /// GetPropertyType function. Gets the type of a property, for an object.
        /// If the object does not have a property with name equal to property, behaviour is undefined.
        /// </summary>
        /// <param name="name">The property name.</param>
        /// <returns>The type of the property with name property in object.</returns>
        Type GetPropertyType(string name);

        /// <summary>
        /// GetPropertyValue function.
        /// Gets the value of a property, for an object.
        /// If the object does not have a property with name equal to property, behaviour is undefined.
        /// </summary>
        /// <param name="name">the property name</param>
        /// <returns>The value of the property, for that object. Behavior undefined if property doesn't exist; static properties should return null.</returns>
        object GetPropertyValue(string name);

        /// <summary>
        /// GetPropertyAttributes function.
        /// Gets the attributes of the property, for an object.
        /// If the object does not have a property with name equal to property, behaviour is undefined.
        /// </summary>
        /// <param name="name">the property name</param>
        /// <returns>All the attributes of the property, for that object. Behavior undefined if property doesn't exist; static properties should return null.</returns>
        IEnumerable<Attribute> GetPropertyAttributes(string name);

        /// <summary>
        /// Sets the value of a property, for an object.
        /// </summary>
        /// <param name="name">The property name</param>
        /// <param name="value">The value to set to the property.</param>
        /// <exception cref="Ixtarex.Logs.PropertyException">Static property sets should always throw exceptions, detailed in reason. 
        /// GetPropertyValue should return the static value.</exception>
        void SetPropertyValue(string name, object value);

        /// <summary>
        /// Event when any property changes on the object.
        /// </summary>
        event EventHandler PropertyProviderChanged;
    }
}
