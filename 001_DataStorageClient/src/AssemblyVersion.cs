//------------------------------------------------------
// WARNING: DO NOT make any change in this file manually
//------------------------------------------------------

[assembly: System.Reflection.AssemblyVersionAttribute("2014.0.0.0")]
