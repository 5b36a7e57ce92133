/*
 * Reports whether quick check-in data names a guest, by a non-empty phone or code number, and
 * whether it carries a non-empty promocode; null data gives false for both.
 */
using Plugin.App.Models.SailPlay;

namespace Plugin.App.Extensions {
    public static class QuickCheckinExtensions {
        public static bool HasGuest(this QuickCheckinData quickCheckin) => !string.IsNullOrEmpty(quickCheckin?.GuestInfo?.PhoneNumber) ||
            !string.IsNullOrEmpty(quickCheckin?.GuestInfo?.CodeNumber);

        public static bool HasPromocode(this QuickCheckinData quickCheckin) => !string.IsNullOrEmpty(quickCheckin?.Promocode);
    }
}
