/*
 * Holds setup values: customer name, UI flag, shop key, token and nullable policy, customer and
 * folder ids.
 */
namespace EvroBex.Contracts.ServicingStack
{
    public class SetupData
    {
        public string CustomerName { get; set; }

        public bool EnableSetupUI { get; set; }

        public string ShopKey { get; set; }

        /// <summary>
        /// Nullable, so a missing id is distinct from zero.
        /// </summary>
        public int? PolicyId { get; set; }

        public int? CustomerId { get; set; }

        public int? FolderId { get; set; }

        public string Token { get; set; }
    }
}
