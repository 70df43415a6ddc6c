/*
 * Chooses whether a failed service lookup throws or returns null.
 */
namespace Dormerio.Contracts
{
   public enum ErrorAction
   {
      Exception = 0,
      Null = 1,
   }
}
