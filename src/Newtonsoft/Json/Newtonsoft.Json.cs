/*
 * Declares two Json.NET attributes. JsonArrayAttribute applies to classes and interfaces and
 * carries an AllowNullItems flag or an id passed to its container base. JsonConstructorAttribute
 * carries no data and marks a constructor.
 */
using System;


namespace Newtonsoft.Json
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class JsonArrayAttribute : JsonContainerAttribute
    {
        /// <summary>
        /// AllowNullItems is false unless the bool constructor or the setter changes it.
        /// </summary>
        private bool _allowNullItems;

        public bool AllowNullItems
        {
            get => _allowNullItems;
            set => _allowNullItems = value;
        }

        public JsonArrayAttribute()
        {
        }

        public JsonArrayAttribute(bool allowNullItems)
        {
            _allowNullItems = allowNullItems;
        }

        public JsonArrayAttribute(string id)
            : base(id)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false)]
    public sealed class JsonConstructorAttribute : Attribute
    {
        public JsonConstructorAttribute()
        {
        }
    }
}
