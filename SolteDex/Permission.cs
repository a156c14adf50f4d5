/*
 * Checks the camera, network-state and calendar-read permissions, and prompts the user only when
 * the current status is not Granted.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Graphics;
using System;

static class Permission
{
    /// <summary>
    /// Being async void, callers can't await these methods, so they return before the check or
    /// prompt finishes.
    /// </summary>
    public static async void Camera()
    {

        if (await Permissions.CheckStatusAsync<Permissions.Camera>() != PermissionStatus.Granted)
        {
            // The request result is discarded, so callers learn nothing of what the user chose.
            await Permissions.RequestAsync<Permissions.Camera>();
        }
    }

    public static async void NetworkState()
    {

        if (await Permissions.CheckStatusAsync<Permissions.NetworkState>() != PermissionStatus.Granted)
        {
            await Permissions.RequestAsync<Permissions.NetworkState>();
        }
    }

    public static async void CalendarRead()
    {

        if (await Permissions.CheckStatusAsync<Permissions.CalendarRead>() != PermissionStatus.Granted)
        {
            await Permissions.RequestAsync<Permissions.CalendarRead>();
        }
    }
}
