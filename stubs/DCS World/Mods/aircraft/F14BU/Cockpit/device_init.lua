-- STAND-IN for the F-14B(U) module's device_init.lua: the installer only checks that it exists
-- to know the module is installed; the simulator and the module are not rebuilt here.
devices = {}
