// Namespaces que AvaColetaEntrega.asmx.cs importa com using sem usar tipo algum deles (gaps-001 §3):
// cada um precisa de um tipo para existir fora deste assembly.
namespace DrateVio.Virtual.BLL.AvaMobile { internal class MarcadorColetaEntrega { } }
namespace DrateVio.Virtual.BLL.Exceptions { internal class MarcadorColetaEntrega { } }
namespace DrateVio.Virtual.Resources.Types { internal class MarcadorColetaEntrega { } }
namespace DrateVio.Virtual.Resources.Util.Constants.System_Constant { internal class MarcadorColetaEntrega { } }
namespace DrateVio.Virtual.DataAccess.Types.AvaMobile { internal class MarcadorColetaEntrega { } }
namespace DrateVio.Virtual.DataAccess.Types.AvaColetaEntrega { internal class MarcadorColetaEntrega { } }
