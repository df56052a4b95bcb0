using System;

namespace MediaPlayer.Win.Annotations
{
    /// <summary>
    /// Specifies the kind of the collection access for collection types
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// Specifies that collection access type cannot be determined using information should be collected
        /// </summary>
        None = 0,
        /// <summary>
        /// Specifies that collection will be only read, e.g. method does not change underlying collection
        /// </summary>
        Read = 1,
        /// <summary>
        /// Specifies that collection will be only modified (e.g. Add/Remove), but not read
        /// </summary>
        ModifyExistingContent = 2,
        /// <summary>
        /// Specifies that collection will be updated
        /// </summary>
        UpdatedContent = 6
    }

    /// <summary>
    /// Flags enum: every member except Default is a single bit, so members combine with |.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// 7 = Access (1) | Assign (2) | InstantiatedWithFixedConstructorSignature (4);
        /// InstantiatedNoFixedConstructorSignature (8) is left out.
        /// </summary>
        Default = 7,
        /// <summary>
        /// Only entity marked with attribute considered used.
        /// </summary>
        Access = 1,
        /// <summary>
        /// Indicates implicit assignment to a member.
        /// </summary>
        Assign = 2,
        /// <summary>
        /// Indicates implicit instantiation of a type with fixed constructor signature. 
        /// That means any unused constructor parameters won't be reported as such.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,
        /// <summary>
        /// Indicates implicit instantiation of a type.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8,
    }

    /// <summary>
    /// Not a flags enum: the four values 0 to 3 are distinct and are not combined.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// Indicates that the marked value is considered 'true'.
        /// </summary>
        IS_TRUE = 0,
        /// <summary>
        /// Indicates that the marked value is considered 'false'.
        /// </summary>
        IS_FALSE = 1,
        /// <summary>
        /// Indicates that the marked value is considered 'null'.
        /// </summary>
        IS_NULL = 2,
        /// <summary>
        /// Indicates that the marked value is considered 'notnull'.
        /// </summary>
        IS_NOT_NULL = 3,
    }

    /// <summary>
    /// Marks a method that raises PropertyChanged for the property whose name it is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a value (here a method's result) that may be null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class CanBeNullAttribute : Attribute
    {
    }
}
