/*
 * Assigns the fixed values 0 to 3 to four instance kinds: class, list, array and dictionary.
 */
using System;
using System.Collections.Generic;

namespace DraveLor.Serialization
{
    internal enum InstanceType
    {
        Class = 0,

        List = 1,

        Array = 2,

        Dictionary = 3

    }
}
