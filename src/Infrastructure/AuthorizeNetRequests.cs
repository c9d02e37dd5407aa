using System.Net.Mail;


using System.Text.Json.Nodes;

using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain;

using Renrelia.Hostpanel.Plugins.AuthorizeNet.Domain.Enums;

using Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure.Json;

using Hostpanel.Sdk.Plugins.Payment;



namespace Renrelia.Hostpanel.Plugins.AuthorizeNet.Infrastructure;



/// <summary>Builds Authorize.Net accept JSON requests.</summary>

internal static class AuthorizeNetRequests

{

    /// <summary>Hosted payment page request name.</summary>

    public const string HostedPageRequest = "getHostedPaymentPageRequest";

    /// <summary>Transaction details request name.</summary>

    public const string TransactionDetailsRequest = "getTransactionDetailsRequest";

    /// <summary>Unsettled transaction list request name.</summary>

    public const string UnsettledListRequest = "getUnsettledTransactionListRequest";

    /// <summary>Settled batch list request name.</summary>

    public const string SettledBatchListRequest = "getSettledBatchListRequest";

    /// <summary>Batch transaction list request name.</summary>

    public const string BatchTransactionsRequest = "getTransactionListRequest";

    /// <summary>Merchant-details request that proves the current keys.</summary>

    public const string MerchantDetailsRequest = "getMerchantDetailsRequest";

    /// <summary>Transaction request name.</summary>

    public const string CreateTransactionRequest = "createTransactionRequest";

    /// <summary>Create customer profile request name.</summary>

    public const string CreateCustomerProfileRequest = "createCustomerProfileRequest";

    /// <summary>Read customer profile request name.</summary>

    public const string GetCustomerProfileRequest = "getCustomerProfileRequest";

    /// <summary>Update payment profile request name.</summary>

    public const string UpdatePaymentProfileRequest = "updateCustomerPaymentProfileRequest";

    /// <summary>Delete payment profile request name.</summary>

    public const string DeletePaymentProfileRequest = "deleteCustomerPaymentProfileRequest";

    /// <summary>Batch transaction sorting field.</summary>

    private const string SortByTime = "submitTimeUTC";

    /// <summary>Longest plain description.</summary>

    private const int MaxDescriptionLength = 255;

    /// <summary>Sale transaction type.</summary>

    private const string AuthCaptureType = "authCaptureTransaction";

    /// <summary>Refund transaction type.</summary>

    private const string RefundType = "refundTransaction";

    /// <summary>Masked expiration date sent in place of the real one.</summary>

    private const string MaskedExpirationDate = "XXXX";

    /// <summary>Void transaction type.</summary>

    private const string VoidType = "voidTransaction";

    /// <summary>Masked prefix on a card reference.</summary>

    private const string MaskedCardNumberPrefix = "XXXX";

    /// <summary>Longest email.</summary>

    private const int MaxEmailLength = 255;

    /// <summary>Flags a charge as a subsequent authorization.</summary>

    private const string SubsequentAuthOption = "true";

    /// <summary>Rows asked from one list page.</summary>

    public const int PageSize = 1000;



    /// <summary>Builds the hosted payment request.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="instruction">The facts of the charge.</param>

    /// <param name="currency">The denomination.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string HostedPage(

        AuthorizeNetCredentials credentials,

        PaymentInstruction instruction,

        AuthorizeNetCurrency currency)

    {

        var order = new JsonObject

        {

            ["invoiceNumber"] = instruction.OrderNumber,

        };

        // A blank or whitespace-only description is left out. Otherwise it is trimmed and cut to
        // 255 characters.
        if (!string.IsNullOrWhiteSpace(instruction.Description))

        {

            order["description"] = AuthorizeNetText.Cut(instruction.Description.Trim(), MaxDescriptionLength);

        }



        // The amount is rendered from minor units by the currency's own rules, and the sale is an
        // auth-capture.
        var transaction = new JsonObject

        {

            ["transactionType"] = AuthCaptureType,

            ["amount"] = AuthorizeNetCurrencies.ToValueText(instruction.AmountMinor, currency),

            ["currencyCode"] = currency.Alpha,

        };



        // A card that is to be saved goes to the payer's card-holder profile.

        var savedCardProfile = SavedCardProfile(instruction);

        // Only a saved-card charge carries the profile node. Without it, Customer may send the
        // payer's own reference as the customer id instead.
        if (savedCardProfile is not null)

        {

            transaction["profile"] = new JsonObject

            {

                ["customerProfileId"] = savedCardProfile,

            };

        }



        // The order node is set here, after the profile, and line items, customer and billTo
        // follow it. Members are written in the order they are set, so this sequence is the order
        // sent.
        transaction["order"] = order;

        // Line items are sent only when the builder returns a list for these lines and this total;
        // null leaves the node out.
        var lines = AuthorizeNetLineItems.From(instruction.Lines, instruction.AmountMinor, currency);

        if (lines is not null)

        {

            transaction["lineItems"] = LineItems(lines);

        }



        // The profile flag decides whether a customer id is sent. A profile charge sends no
        // customer id.
        var customer = Customer(instruction, savedCardProfile is not null);

        if (customer is not null)

        {

            transaction["customer"] = customer;

        }



        var billTo = BillTo(instruction);

        if (billTo is not null)

        {

            transaction["billTo"] = billTo;

        }



        // The page is opened in the payer's own language, so its

        // own return and cancel controls are readable.

        var text = AuthorizeNetHostedPageTexts.For(instruction.Language);

        // Return and cancel both lead back to the same ReturnUrl; only their link texts differ.
        var returnOptions = new JsonObject

        {

            ["showReceipt"] = true,

            ["url"] = instruction.ReturnUrl,

            ["urlText"] = text.Return,

            ["cancelUrl"] = instruction.ReturnUrl,

            ["cancelUrlText"] = text.Cancel,

        };

        var paymentOptions = new JsonObject

        {

            ["cardCodeRequired"] = true,

            ["showCreditCard"] = true,

            ["showBankAccount"] = false,

        };

        // Each setting's value is its options object serialized to JSON text and sent as a string,
        // not as a nested object, e.g. "{\"showReceipt\":true,...}".
        var settings = new JsonArray

        {

            Setting("hostedPaymentReturnOptions", returnOptions),

            Setting("hostedPaymentPaymentOptions", paymentOptions),

        };

        // The options asking the page to add the card to the profile go only with a saved-card
        // charge. The page then neither shows nor requires an email.
        if (savedCardProfile is not null)

        {

            settings.Add(Setting("hostedPaymentCustomerOptions", new JsonObject

            {

                ["showEmail"] = false,

                ["requiredEmail"] = false,

                ["addPaymentProfile"] = true,

            }));

        }



        // After the keys, the transaction comes first and the page settings second.
        return Request(HostedPageRequest, credentials, ("transactionRequest", transaction), ("hostedPaymentSettings", new JsonObject

        {

            ["setting"] = settings,

        }));

    }



    /// <summary>Builds the customer profile request.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="merchantCustomerId">The customer reference.</param>

    /// <param name="email">The payer email.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string CreateCustomerProfile(

        AuthorizeNetCredentials credentials,

        string merchantCustomerId,

        string email)

    {

        // The profile always carries the merchant customer id. The email is added only when it
        // passes the email check.
        var profile = new JsonObject

        {

            ["merchantCustomerId"] = merchantCustomerId,

        };

        var profileEmail = UsableEmail(email);

        if (profileEmail is not null)

        {

            profile["email"] = profileEmail;

        }



        return Request(CreateCustomerProfileRequest, credentials, ("profile", profile));

    }



    /// <summary>Builds the customer profile request.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="customerProfileId">The card-holder profile to read.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string CustomerProfile(AuthorizeNetCredentials credentials, string customerProfileId) =>

        Request(

            GetCustomerProfileRequest,

            credentials,

            ("customerProfileId", JsonValue.Create(customerProfileId)),

            // The issuer details of each card are asked for as well.

            ("includeIssuerInfo", JsonValue.Create(true)));



    /// <summary>Builds the new default stored card request.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="customerProfileId">The card-holder profile the card lives in.</param>

    /// <param name="paymentProfileId">The card to make the default.</param>

    /// <param name="cardLastFour">The last four digits of the card.</param>

    /// <param name="billTo">The card's billing details, as read.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string MakeDefaultPaymentProfile(

        AuthorizeNetCredentials credentials,

        string customerProfileId,

        string paymentProfileId,

        string cardLastFour,

        JsonObject? billTo)

    {

        // Only the default flag changes on the card. The card number and the

        // expiration date are sent in Authorize.Net's own masked form, and the

        // billing details go back as read, since an update clears what it leaves out.

        var paymentProfile = new JsonObject

        {

            ["payment"] = new JsonObject

            {

                ["creditCard"] = new JsonObject

                {

                    ["cardNumber"] = MaskedCardNumberPrefix + cardLastFour,

                    ["expirationDate"] = MaskedExpirationDate,

                },

            },

            ["defaultPaymentProfile"] = true,

            ["customerPaymentProfileId"] = paymentProfileId,

        };

        if (billTo is not null)

        {

            // The billing block comes before the payment, in Authorize.Net's member order.
            paymentProfile.Insert(0, "billTo", billTo.DeepClone());

        }

        // The card number is the masked prefix plus the last four digits, e.g. "1111" is sent as
        // "XXXX1111".
        return Request(

            UpdatePaymentProfileRequest,

            credentials,

            ("customerProfileId", JsonValue.Create(customerProfileId)),

            ("paymentProfile", paymentProfile));

    }



    /// <summary>Builds the remove stored card request.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="customerProfileId">The card-holder profile the card lives in.</param>

    /// <param name="paymentProfileId">The card to remove.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string DeletePaymentProfile(

        AuthorizeNetCredentials credentials,

        string customerProfileId,

        string paymentProfileId) =>

        Request(

            DeletePaymentProfileRequest,

            credentials,

            ("customerProfileId", JsonValue.Create(customerProfileId)),

            ("customerPaymentProfileId", JsonValue.Create(paymentProfileId)));



    /// <summary>Builds the stored card charge request.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="customerProfileId">The card-holder profile the card lives in.</param>

    /// <param name="paymentProfileId">The card to take the charge from.</param>

    /// <param name="currency">The denomination.</param>

    /// <param name="amountMinor">The charge, in minor units.</param>

    /// <param name="chargeReference">The receipt number for the charge.</param>

    /// <param name="description">A plain description of the charge.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string ChargeProfile(

        AuthorizeNetCredentials credentials,

        string customerProfileId,

        string paymentProfileId,

        AuthorizeNetCurrency currency,

        long amountMinor,

        string chargeReference,

        string description)

    {

        var order = new JsonObject

        {

            ["invoiceNumber"] = chargeReference,

        };

        // Blank descriptions are omitted. Others are trimmed and cut to 255 characters, as on the
        // hosted page.
        if (!string.IsNullOrWhiteSpace(description))

        {

            order["description"] = AuthorizeNetText.Cut(description.Trim(), MaxDescriptionLength);

        }



        // The card is named only by its profile and payment-profile ids, so no card number or
        // expiration date is sent. isSubsequentAuth goes as the text "true", not as a JSON
        // boolean.
        var transaction = new JsonObject

        {

            ["transactionType"] = AuthCaptureType,

            ["amount"] = AuthorizeNetCurrencies.ToValueText(amountMinor, currency),

            ["currencyCode"] = currency.Alpha,

            ["profile"] = new JsonObject

            {

                ["customerProfileId"] = customerProfileId,

                ["paymentProfile"] = new JsonObject

                {

                    ["paymentProfileId"] = paymentProfileId,

                },

            },

            ["order"] = order,

            // The charge is taken from a stored card without the payer present,

            // so it is flagged as a subsequent authorization.

            ["processingOptions"] = new JsonObject

            {

                ["isSubsequentAuth"] = SubsequentAuthOption,

            },

        };

        return Request(CreateTransactionRequest, credentials, ("transactionRequest", transaction));

    }



    /// <summary>Finds the card-holder profile a card that is to be saved goes to.</summary>

    /// <param name="instruction">The facts of the charge.</param>

    /// <returns>The card-holder profile, or null when no card is to be saved to one.</returns>

    private static string? SavedCardProfile(PaymentInstruction instruction)

    {

        // The trimmed reference is both the value checked and the value sent, so surrounding
        // spaces never reach the request.
        var customerProfileId = instruction.CustomerRef?.Trim();

        // A profile is used only when the payer asked to save the card and the reference passes
        // the profile-id check. Otherwise the charge carries no profile.
        return instruction.SavePaymentMethod && AuthorizeNetReferences.IsValidProfileId(customerProfileId)

            ? customerProfileId

            : null;

    }



    /// <summary>Builds the void request for an unsettled sale.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="transactionId">The transaction to take back.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string Void(AuthorizeNetCredentials credentials, string transactionId)

    {

        // A void names only the transaction to take back and carries no amount or currency.
        var transaction = new JsonObject

        {

            ["transactionType"] = VoidType,

            ["refTransId"] = transactionId,

        };

        return Request(CreateTransactionRequest, credentials, ("transactionRequest", transaction));

    }



    /// <summary>Builds the merchant-details request that proves the merchant keys.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string MerchantDetails(AuthorizeNetCredentials credentials) =>

        Request(MerchantDetailsRequest, credentials);



    /// <summary>Builds the charge lines.</summary>

    /// <param name="lines">The lines of the charge.</param>

    /// <returns>The lines node.</returns>

    private static JsonObject LineItems(IReadOnlyList<AuthorizeNetLineItem> lines)

    {

        var items = new JsonArray();

        foreach (var line in lines)

        {

            // Lines are sent in list order, each value as the line item holds it.
            items.Add(new JsonObject

            {

                ["itemId"] = line.ItemId,

                ["name"] = line.Name,

                ["description"] = line.Description,

                ["quantity"] = line.Quantity,

                ["unitPrice"] = line.UnitPrice,

            });

        }



        // The array is wrapped in an object under "lineItem", one entry per line.
        return new JsonObject

        {

            ["lineItem"] = items,

        };

    }



    /// <summary>Builds the payer block.</summary>

    /// <param name="instruction">The facts of the charge.</param>

    /// <param name="hasProfile">Whether the charge goes to a card-holder profile.</param>

    /// <returns>The customer node, or null.</returns>

    private static JsonObject? Customer(PaymentInstruction instruction, bool hasProfile)

    {

        var customer = new JsonObject();

        // Without a card-holder profile, the payer's own reference goes as the customer id.

        if (!hasProfile)

        {

            // This runs only when no profile is used. A reference the payer helper does not return
            // is left out.
            var customerId = AuthorizeNetPayers.UsableCustomerId(instruction.CustomerRef);

            if (customerId is not null)

            {

                customer["id"] = customerId;

            }

        }



        // The email is sent whether or not a profile is used, once it passes the email check.
        var email = UsableEmail(instruction.PayerEmail);

        if (email is not null)

        {

            customer["email"] = email;

        }



        // An object with no members becomes null, so no empty customer node is sent.
        return customer.Count > 0 ? customer : null;

    }



    /// <summary>Builds the billing block.</summary>

    /// <param name="instruction">The facts of the charge.</param>

    /// <returns>The billing node, or null.</returns>

    private static JsonObject? BillTo(PaymentInstruction instruction)

    {

        var bill = new JsonObject();

        var name = AuthorizeNetPayers.SplitName(instruction.PayerName);

        if (name is not null)

        {

            if (name.FirstName is not null)

            {

                bill["firstName"] = name.FirstName;

            }



            // The last name is written whenever a name was split; only the first name is optional
            // here.
            bill["lastName"] = name.LastName;

        }



        var country = AuthorizeNetPayers.UsableCountry(instruction.BillingCountry);

        if (country is not null)

        {

            bill["country"] = country;

        }



        var phone = AuthorizeNetPayers.UsablePhone(instruction.PayerPhone);

        if (phone is not null)

        {

            bill["phoneNumber"] = phone;

        }



        // As with the customer block, no billTo node is sent when there is no name, country or
        // phone.
        return bill.Count > 0 ? bill : null;

    }



    /// <summary>Keeps a well-formed email, as a single account field.</summary>

    /// <param name="email">The value as read.</param>

    /// <returns>The email, or null.</returns>

    private static string? UsableEmail(string? email)

    {

        var value = email?.Trim();

        return string.IsNullOrEmpty(value) || value.Length > MaxEmailLength

            || !MailAddress.TryCreate(value, out var address)

            || !string.Equals(address.Address, value, StringComparison.Ordinal)

            ? null

            : value;

    }



    /// <summary>Builds the transaction details request for one transaction.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="transactionId">The transaction to read.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string TransactionDetails(AuthorizeNetCredentials credentials, string transactionId) =>

        Request(TransactionDetailsRequest, credentials, ("transId", JsonValue.Create(transactionId)));



    /// <summary>Builds the unsettled list request for one page.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="page">The page.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string UnsettledTransactions(AuthorizeNetCredentials credentials, int page) =>

        Request(UnsettledListRequest, credentials, ("sorting", Sorting()), ("paging", Paging(page)));



    /// <summary>Builds the settled batch list request for an inclusive UTC window.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="first">The inclusive start, in the batch boundary format.</param>

    /// <param name="last">The inclusive end, in the batch boundary format.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string SettledBatches(AuthorizeNetCredentials credentials, string first, string last) =>

        Request(

            SettledBatchListRequest,

            credentials,

            ("includeStatistics", JsonValue.Create(false)),

            ("firstSettlementDate", JsonValue.Create(first)),

            ("lastSettlementDate", JsonValue.Create(last)));



    /// <summary>Builds the batch list entry request for one batch page.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="batchId">The settlement batch.</param>

    /// <param name="page">The page.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string BatchTransactions(AuthorizeNetCredentials credentials, string batchId, int page) =>

        Request(

            BatchTransactionsRequest,

            credentials,

            ("batchId", JsonValue.Create(batchId)),

            ("sorting", Sorting()),

            ("paging", Paging(page)));



    /// <summary>Builds the refund request.</summary>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="transactionId">The settled transaction.</param>

    /// <param name="cardLastFour">The last four digits of the original payment source.</param>

    /// <param name="currency">The denomination.</param>

    /// <param name="amountMinor">The credit, in minor units.</param>

    /// <param name="refundReference">The host credit record number.</param>

    /// <returns>The request, as JSON text.</returns>

    public static string Refund(

        AuthorizeNetCredentials credentials,

        string transactionId,

        string cardLastFour,

        AuthorizeNetCurrency currency,

        long amountMinor,

        string refundReference)

    {

        // refTransId ties the refund to the original sale, and the host's credit record number
        // goes as its invoice number. The amount is rendered from minor units, as for a sale.
        var transaction = new JsonObject

        {

            ["transactionType"] = RefundType,

            ["amount"] = AuthorizeNetCurrencies.ToValueText(amountMinor, currency),

            ["currencyCode"] = currency.Alpha,

            ["payment"] = new JsonObject

            {

                ["creditCard"] = new JsonObject

                {

                    ["cardNumber"] = cardLastFour,

                    ["expirationDate"] = MaskedExpirationDate,

                },

            },

            ["refTransId"] = transactionId,

            ["order"] = new JsonObject

            {

                ["invoiceNumber"] = refundReference,

            },

        };

        return Request(CreateTransactionRequest, credentials, ("transactionRequest", transaction));

    }



    /// <summary>Wraps request members into the request envelope.</summary>

    /// <param name="name">The request name.</param>

    /// <param name="credentials">The merchant keys.</param>

    /// <param name="members">The request members.</param>

    /// <returns>The request, as JSON text.</returns>

    private static string Request(

        string name,

        AuthorizeNetCredentials credentials,

        params (string Name, JsonNode? Value)[] members)

    {

        // The body keeps insertion order, so merchantAuthentication is always written first and
        // the members follow in the order the caller passes them. Reordering the arguments
        // reorders the JSON that is sent.
        var body = new JsonObject

        {

            ["merchantAuthentication"] = new JsonObject

            {

                ["name"] = credentials.LoginId,

                ["transactionKey"] = credentials.TransactionKey,

            },

        };

        foreach (var (memberName, value) in members)

        {

            // The indexer replaces an existing member. A repeated name keeps only its last value,
            // and a member named merchantAuthentication would overwrite the keys.
            body[memberName] = value;

        }



        // The request name becomes the single top-level member, e.g.
        // {"createTransactionRequest":{"merchantAuthentication":{...},"transactionRequest":{...}}}.
        return new JsonObject

        {

            [name] = body,

        }.ToJsonString();

    }



    /// <summary>Builds a request setting.</summary>

    /// <param name="name">The setting name.</param>

    /// <param name="value">The setting value, as an object.</param>

    /// <returns>The setting node.</returns>

    private static JsonObject Setting(string name, JsonObject value) =>

        new()

        {

            ["settingName"] = name,

            ["settingValue"] = value.ToJsonString(),

        };



    /// <summary>Sorts newest entries first.</summary>

    /// <returns>The sorting node.</returns>

    private static JsonObject Sorting() =>

        new()

        {

            ["orderBy"] = SortByTime,

            ["orderDescending"] = true,

        };



    /// <summary>Asks one page of the widest size.</summary>

    /// <param name="page">The page.</param>

    /// <returns>The paging node.</returns>

    private static JsonObject Paging(int page) =>

        new()

        {

            ["limit"] = PageSize,

            ["offset"] = page,

        };

}
