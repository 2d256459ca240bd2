using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("AuthLite.Tests")]
