using System;

namespace SitStand.Annotations
{
    [System.AttributeUsage(System.AttributeTargets.All, Inherited = true, AllowMultiple = false)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        public LocalizationRequiredAttribute() : this(true)
        {
        }

        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        [UsedImplicitly]
        public bool Required { get; private set; }

        // Determines if the other specified instance is equal to the current instance.
        public override bool Equals(object obj)
        {
            LocalizationRequiredAttribute attribute = obj as LocalizationRequiredAttribute;
            return attribute != null && attribute.Required == Required;
        }

        // Returns the hash code for the current instance.
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
