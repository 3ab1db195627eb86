/*
 * Bit flags for social networks that can be combined; None means none.
 */
namespace Symerex.Desktop.ViewModels {

    using System;

    [Flags]
    public enum SocialNetwork {
        None = 0,
        Facebook = 1,
        GooglePlus = 2,
        Twitter = 4,
        VKontakte = 8,
    }

}
