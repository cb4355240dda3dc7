/*
 * Attributes that tag types, methods and properties for the remoting layer's reflection.
 * ContractHelper reads Contract, ConstructClass and HasSurrogateType when it scans assemblies.
 */
using System;


namespace Remoting
{
    /// <summary>
    /// Classes carrying this attribute are handed to every Serializer that ContractHelper builds
    /// for a version.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HasSurrogateType : Attribute
    {
        public Type SurrogateType { get; set; }

        public HasSurrogateType(Type surrogateType)
        {
            this.SurrogateType = surrogateType;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ConstructClass : Attribute
    {
        /// <summary>
        /// Compared with the helper's own construct type. ConstructType.All matches every helper.
        /// </summary>
        public ConstructType ConstructType;

        public ConstructClass(ConstructType type)
        {
            this.ConstructType = type;
        }
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Interface)]
    public class Contract : Attribute
    {
        /// <summary>
        /// Combined with the type name into registry keys of the form Version_Name, so version 2 of
        /// IFoo becomes "2_IFoo".
        /// </summary>
        public int Version;

        public Contract(int version)
        {
            Version = version;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class BeforeSerialize : Attribute
    {
        public BeforeSerialize()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class AfterDeserialize : Attribute
    {
        public AfterDeserialize()
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class Member : Attribute
    {
        public int MemberID;

        public Member(int ID)
        {
            MemberID = ID;
        }
    }
}
