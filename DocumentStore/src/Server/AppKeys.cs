/*
 * Constant string keys naming the document store, user, auth provider and token resolver entries.
 */
namespace CaltaBex.Server {
    static class AppKeys {
        public const string KeyDocumentStore = "app.db";
        public const string KeyUser = "app.user";
        public const string KeyAuthProvider = "app.authprovider";
        public const string KeyTokenResolver = "app.tokenresolver";
    }
}
