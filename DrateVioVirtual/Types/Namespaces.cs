// Namespaces que os serviços web importam com "using" sem usar tipo algum deles: cada um precisa de um tipo para existir
// (um tipo interno basta entre assemblies). Os pais (Resources.Util, Resources.Util.Constants, DataAccess.Types)
// passam a existir com os filhos.
// Types.AvaMobile e BLL.AvaMobile: só até as áreas AvaAgendamento/AvaMobile lhes darem tipos reais.

namespace DrateVio.Virtual.BLL.Exceptions { internal static class EspacoDeNomes { } }
namespace DrateVio.Virtual.BLL.AvaMobile { internal static class EspacoDeNomes { } }
namespace DrateVio.Virtual.Types.AvaMobile { internal static class EspacoDeNomes { } }
namespace DrateVio.Virtual.Resources.Types { internal static class EspacoDeNomes { } }
namespace DrateVio.Virtual.Resources.Util.Constants.System_Constant { internal static class EspacoDeNomes { } }
namespace DrateVio.Virtual.DataAccess.Types.AvaMobile { internal static class EspacoDeNomes { } }
