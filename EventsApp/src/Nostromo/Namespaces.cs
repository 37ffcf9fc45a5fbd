// Nostromo namespaces that the app's files import but use nothing from.
namespace Nostromo.Annotations { }
namespace Nostromo.Controls { }
namespace Nostromo.Defines { }
namespace Nostromo.Delegates { }
namespace Nostromo.Entities { }
namespace Nostromo.Events { }
namespace Nostromo.Extensions { }
namespace Nostromo.Helpers { }
namespace Nostromo.Shared.Views { }
namespace Nostromo.Utils { }
namespace Nostromo.ViewModels { }
namespace Nostromo.Web { }
