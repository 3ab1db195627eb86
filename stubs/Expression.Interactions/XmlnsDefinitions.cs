// Stand-in for Microsoft.Expression.Interactions (Blend SDK interactions, not served).
// Maps the ei: XAML namespace to the three working classes of this assembly:
// DataTrigger, GoToStateAction and LaunchUriOrFileAction.

using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/interactions", "Microsoft.Expression.Interactivity.Core")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/expression/2010/interactions", "ei")]
