# Builds the program, the stand-in device in stubs/ and the tests; runs them under Mono.
NUGET_PACKAGES ?= $(HOME)/.nuget/packages
HID_DEVICE_FILE ?= /tmp/hid_device.txt
export HID_DEVICE_FILE
export LD_LIBRARY_PATH := $(CURDIR)/stubs

.PHONY: build test run

stubs/libhid_device.so: stubs/hid_device.c
	gcc -shared -fPIC -O2 -Wall -o $@ $<

build: stubs/libhid_device.so
	dotnet build src

test: stubs/libhid_device.so
	dotnet build tests
	xvfb-run -a mono $(NUGET_PACKAGES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/tests.dll -parallel none

run: build
	mono src/bin/Debug/net48/kontroller_vc2008.exe
