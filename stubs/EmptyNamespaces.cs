// Empty stand-ins for the Silverlight and phone namespaces that the compiled files name in using
// lines and take nothing from.
namespace System.Windows.Controls { }
namespace System.Windows.Documents { }
namespace System.Windows.Ink { }
namespace System.Windows.Media.Animation { }
namespace System.Windows.Resources { }
namespace System.Windows.Shapes { }
namespace Microsoft.Phone.Controls { }
