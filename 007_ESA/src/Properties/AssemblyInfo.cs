using System.Runtime.CompilerServices;

// The tests run the export through ESA's own classes, since its WPF shell doesn't run on Mono
[assembly: InternalsVisibleTo("BackEnd.Tests")]
