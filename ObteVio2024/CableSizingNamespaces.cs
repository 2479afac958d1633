// Namespaces that 009/010 name in using directives (using Cable_Sizing; using static
// Cable_Sizing.Class1; using CabSize; using LeafTelemetry;) and take no member from. CabSize is
// declared in Namespaces.cs.
namespace Cable_Sizing
{
    public static class Class1
    {
    }
}

namespace LeafTelemetry
{
}
