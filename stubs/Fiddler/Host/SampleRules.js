// Sample rules shipped with the host stand-in (stubs/Fiddler/Host); the stand-in checks the
// script's braces but does not run it. Copy it to Documents/Fiddler2/Scripts/CustomRules.js to edit.
import System;
import System.Windows.Forms;
import Fiddler;

class Handlers
{
    static function OnBoot() {
    }

    static function OnBeforeRequest(oSession: Session) {
        if (oSession.HTTPMethodIs("CONNECT")) {
            oSession["ui-color"] = "gray";
        }
    }

    static function OnPeekAtResponseHeaders(oSession: Session) {
    }

    static function OnBeforeResponse(oSession: Session) {
        if (oSession.responseCode >= 400) {
            oSession["ui-color"] = "red";
        }
    }

    static function OnDone(oSession: Session) {
    }

    static function OnExecAction(sParams: String[]): Boolean {
        return false;
    }

    static function OnShutdown() {
    }
}
