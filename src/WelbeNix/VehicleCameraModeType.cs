/*
 * Lists vehicle camera modes, with an explicit integer from 0 to 9 pinned to each.
 */
namespace WelbeNix
{
    public  enum VehicleCameraModeType
    {
        /// <summary>
        /// Seat is 0, so an uninitialized field of this enum defaults to Seat.
        /// </summary>
        Seat = 0,
        DefaultThirdPerson = 1,
        CameraXML_360 = 2,  
        CameraXML_Fixed = 3,
        CameraXML_180 = 4,
        UnityCamera180 = 5,
        UnityCamera360 = 6,
        UnityCamera = 7,
        CinematicCamera = 8,
        WeaponScope = 9
    }
}
