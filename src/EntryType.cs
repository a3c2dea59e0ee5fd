/*
 * Names the three entry kinds: buy-ins, bounties and cash-outs.
 */
namespace PokerSessionTracker;

public enum EntryType { BuyIn, Bounty, CashOut }
