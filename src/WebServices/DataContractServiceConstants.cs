/*
 * Shared content-type string for data-contract service messages.
 */
namespace Elvatra.Common.WebServices;

    public static class DataContractServiceConstants
    {
      public const string ContentType = "application/vnd.elvatra-binxml";
    }
