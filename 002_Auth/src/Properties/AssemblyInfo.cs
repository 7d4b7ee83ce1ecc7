using System.Runtime.CompilerServices;

// The tests reach the service's internal classes (ConnectionConfig, TokenProvider).
[assembly: InternalsVisibleTo("Tests")]
