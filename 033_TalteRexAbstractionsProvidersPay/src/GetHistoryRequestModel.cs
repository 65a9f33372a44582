/*
 * Keys a payment history query by a required UserId Guid and an optional StoreId.
 */
using System;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class GetHistoryRequestModel
{
    public string? Plugin { get; set; }
    public Guid UserId { get; set; }
    public string? StoreId { get; set; }
}
