/*
 * An account selection dialog that can be centered, moved off screen and disposed.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Welnodor.WebPortalClient
{
    public interface ISelectAccountDialogView : IDialogView, IDisposable
    {
        void CenterOnScreen();
        void MoveOffScreen();
    }
}
