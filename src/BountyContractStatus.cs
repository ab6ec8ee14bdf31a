/*
 * Names the five states a bounty contract can report, from Inactive through Failed.
 */
namespace Pritanor {
    public enum BountyContractStatus { Inactive, Offered, Active, Completed, Failed }
}
