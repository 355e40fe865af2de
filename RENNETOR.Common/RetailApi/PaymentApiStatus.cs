namespace RENNETOR.Common.RetailApi;

/// <summary>
/// Contains the possible status codes that can be returned by card payment API endpoints.
/// </summary>
public enum PaymentApiStatus
{
    /// <summary>
    /// Payment is currently in progress (waiting for user action or processing)
    /// </summary>
    InProgress = 0,
    
    /// <summary>
    /// No response received from payment service
    /// </summary>
    NoResponse = 7,
    
    /// <summary>
    /// Result unknown after end of payment
    /// </summary>
    ResultUnknown = 10,
    
    /// <summary>
    /// Result unknown, payment was approved
    /// </summary>
    ResultUnknownApproved = 11,
    
    /// <summary>
    /// Result unknown, payment was rejected
    /// </summary>
    ResultUnknownRejected = 12,
    
    /// <summary>
    /// Fiscal failure, last ticket was printed
    /// </summary>
    FailurePrintLastTicket = 97,
    
    /// <summary>
    /// Generic failure
    /// </summary>
    FailureGeneric = 98,
    
    /// <summary>
    /// Payment completed successfully
    /// </summary>
    Successful = 99
}
