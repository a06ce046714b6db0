using System;

namespace SOLNOTEC.BaseClass.EntityModel
{
    /// <summary>Names the API that a class stands for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SOLNOTECApiAttribute : Attribute
    {
        readonly string _name;

        public SOLNOTECApiAttribute(string name)
        {
            _name = name;
        }

        public string name { get { return _name; } }
    }
}
