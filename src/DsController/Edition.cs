/*
 * Defines the product tiers, with None as the zero default value.
 */
namespace DsController;

public enum Edition
{
    None = 0,
    Standard = 1,
    Premium = 2,
}
