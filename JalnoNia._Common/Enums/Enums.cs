/*
 * Declares the three sort orders available for rig offer lists.
 */
using System.Text.Json.Serialization;

namespace JalnoNia._Common.Enums;

public enum RigOfferSort { price, performence, stableCreationOrder }
