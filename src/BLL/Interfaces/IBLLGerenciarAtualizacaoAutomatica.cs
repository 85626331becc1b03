/*
 * Declares an interface with no members, so it requires nothing of implementers.
 */
namespace BLL.Interfaces
{
    public interface IBLLGerenciarAtualizacaoAutomatica
    {
    }
}
