using Plugin.InAppBilling;

namespace QrXpress
{
    public class BillingManager
    {
        //instance unique
        private static BillingManager _instance;
        /// <summary>
        /// Lazily created, not thread-safe: two first calls racing can build two instances.
        /// </summary>
        public static BillingManager Instance => _instance ??= new BillingManager();
        private IInAppBilling billing = CrossInAppBilling.Current;

        /// <summary>
        /// Must match the product IDs configured in the store listing, or PurchaseAsync fails.
        /// </summary>
        private readonly string SaveTokenProduct = "save_token"; // product ID
        private readonly string SubscriptionProduct = "subscription_premium"; // produt ID



        // Méthode pour acheter un jeton unique
        public async Task<bool> PurchaseSaveTokenAsync()
        {
            try
            {
                // Every public call connects here and disconnects in finally, so calls must not
                // overlap or one will drop the other's connection.
                await billing.ConnectAsync(true);
                // A fresh random payload per purchase; it is not stored or checked afterwards.
                string devPayload = Guid.NewGuid().ToString();

                var purchase = await billing.PurchaseAsync(
                    SaveTokenProduct,
                    ItemType.InAppPurchase,
                    devPayload,
                    null,
                    null
                );

                // Pending or cancelled purchases fall through and return false.
                if (purchase != null && purchase.State == PurchaseState.Purchased)
                {
                    // Consuming the token makes it purchasable again; the result is true only when
                    // consumption succeeded.
                    return await billing.ConsumePurchaseAsync(purchase.ProductId, purchase.TransactionIdentifier);
                };

            }
            catch (Exception ex)
            {
                // Gérer les exceptions et afficher l'erreur
                // Utiliser un logger ou afficher les détails dans la console pour un débogage plus approfondi
                Log.Info($"Purchase failed: {ex.Message}");
            }
            finally
            {
                // Déconnexion dans le bloc finally pour s'assurer qu'on se déconnecte toujours
                Dispose();
            }

            // Reached on cancellation, non-purchased state, or any exception.
            return false;
        }

        // Méthode pour gérer les abonnements
        public async Task<bool> PurchaseSubscriptionAsync()
        {
            // The subscription is acknowledged rather than consumed so it stays owned and can be
            // restored.
            Log.Info("PurchaseSubscriptionAsync() triggered.");
            try
            {
                await billing.ConnectAsync(true); // Connexion au service de paiement

                // Création d'un identifiant de développement unique (Guid) pour l'achat
                string devPayload = Guid.NewGuid().ToString();

                // Initier l'achat d'un abonnement
                var purchase = await billing.PurchaseAsync(
                    SubscriptionProduct, // Produit d'abonnement
                    ItemType.Subscription, // Type d'article : Abonnement
                    devPayload, // Payload de développement pour l'achat
                    null, // Autres paramètres si nécessaires
                    null // Autres paramètres si nécessaires
                );

                // Vérifier si l'achat est réussi
                if (purchase != null && purchase.State == PurchaseState.Purchased)
                {
                    // Finaliser l'achat
                    var acknowledged = await billing.FinalizePurchaseAsync(new[] { purchase.TransactionIdentifier });
                    // An empty result gives a default tuple whose Success is false, so this returns
                    // false rather than throwing.
                    if (acknowledged.FirstOrDefault().Success)
                    {
                        return true; // Renvoi vrai si l'achat a réussi
                    }
                }
            }
            catch (Exception ex)
            {
                // Log de l'exception si l'achat échoue
                Log.Info($"Subscription failed: {ex.Message}");
            }
            finally
            {
                // Déconnexion dans le bloc finally pour s'assurer qu'on se déconnecte toujours
                Dispose();
            }

            return false; // Retourne faux si l'achat échoue
        }


        //Methode pour restaurer les achats
        public async Task<bool> RestorePurchasesAsync()
        {
            try
            {
                Log.Info("Restore process starts...");
                await billing.ConnectAsync(true);
                Log.Info("Billing connected.");

                // Only subscriptions are queried; save tokens are consumed and never restored.
                var purchases = await billing.GetPurchasesAsync(ItemType.Subscription);

                Log.Info($"Purchases count: {purchases.Count()}");

                // An empty list means nothing to restore and returns false before any loop work.
                if (!purchases.Any())
                {
                    Log.Info("No purchases found.");
                    return false; // Aucun achat actif trouvé
                }

                // Returns on the first purchased premium subscription; other products or states
                // are skipped.
                foreach (var purchase in purchases)
                {
                    Log.Info($"Purchase found: {purchase.ProductId}, State: {purchase.State}");

                    if (purchase.State == PurchaseState.Purchased &&
                        purchase.ProductId == SubscriptionProduct)
                    {
                        Log.Info("Matching subscription found.");

                        // A null IsAcknowledged is treated as acknowledged, so no finalize call is
                        // made.
                        if (!purchase.IsAcknowledged ?? false)
                        {
                            Log.Info("Acknowledging purchase...");
                            var ack = await billing.FinalizePurchaseAsync(new[] { purchase.TransactionIdentifier });

                            bool success = ack.FirstOrDefault().Success;
                            Log.Info($"Acknowledgement result: {success}");
                        }
                        // Returns true whether or not acknowledgement succeeded.
                        return true; // Activer la fonctionnalité
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Restore purchases failed: {ex.Message}");
            }
            finally
            {
                // S'assurer qu'on se déconnecte toujours du billing service
                Dispose();
            }

            return false; // Aucun abonnement trouvé ou échec
        }

        //Méthodes d'entretiens du service de paiement
        public void Dispose()
        {
            // Disconnect is started but not awaited, so it may still be running when the next call
            // connects.
            billing?.DisconnectAsync();
        }
    }
}
