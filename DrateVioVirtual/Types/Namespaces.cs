// BLL.AvaMobile: namespace que os serviços web importam com "using"; ganha um tipo real com a área AvaMobile (BLL.AvaMobile.AvaMobile e OrdemCompra).
namespace DrateVio.Virtual.BLL.AvaMobile { internal static class EspacoDeNomes { } }
