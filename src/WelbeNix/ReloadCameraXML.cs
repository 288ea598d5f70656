/*
 * Console command, reachable as reloadcameraxml or rcxml, that asks the running VehicleCameraCycle
 * to reload its camera XML and reports the outcome on the console.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WelbeNix
{
    public class ReloadCameraXML : ConsoleCmdAbstract
    {
        public override string getDescription() => "Reloads the camera XML configuration.";
        public override string getHelp() => "Usage: reloadcameraxml or rcxml";
        public override string[] getCommands() => new[] { "reloadcameraxml", "rcxml" };

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            SdtdConsole console = SingletonMonoBehaviour<SdtdConsole>.Instance;
            // Refused on dedicated servers; it also does nothing beyond a message when no
            // VehicleCameraCycle instance exists.
            if (GameManager.IsDedicatedServer)
            {
                console.Output("[CameraXML] Command not available on dedicated servers.");
                return;
            }

            if (VehicleCameraCycle.Instance == null)
            {
                console.Output("[CameraXML] VehicleCameraCycle instance not found.");
                return;
            }

            // The success message is printed whenever ReloadXMLConfig returns; an exception from
            // it ends the command before that line.
            VehicleCameraCycle.Instance.ReloadXMLConfig();
            console.Output("[CameraXML] Camera XML reloaded successfully.");
        }
    }
}
