/*
 * Groups reflection data for one type: the type and its kind, an instance, type arrays,
 * properties, and two method handles.
 */
using System;
using System.Reflection;

namespace DraveLor.Serialization
{
    class InstanceObject
    {
        internal InstanceType instanceType;
        internal Type Type;
        internal object Instance;
        internal Type[] ArgTypes;
        internal Type[] ProTypes;
        internal PropertyInfo[] Properties;
        internal MethodInfo AddMethod;
        internal MethodInfo ToArrayMethod;
    }
}
