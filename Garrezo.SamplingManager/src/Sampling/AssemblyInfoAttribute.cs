/*
 * Attribute accepting one string argument, which the constructor discards, so it stores nothing.
 */
using System;

namespace Sampling {
    class AssemblyInfoAttribute : Attribute {
        public AssemblyInfoAttribute(string str) {}
    }
}
