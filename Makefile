# Builds the compiler and the desktop window, and runs every test: make test
.PHONY: build test window

XUNIT_CONSOLE = $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe

build:
	dotnet build src/Quetzal/Quetzal.csproj
	dotnet build tests/QuetzalWindow.Tests/QuetzalWindow.Tests.csproj

test: build build/wabt/node_modules/wabt
	dotnet test tests/Quetzal.Tests/Quetzal.Tests.csproj
	PATH="$(CURDIR)/stubs:$$PATH" xvfb-run -a -s '-screen 0 1280x1024x24' mono $(XUNIT_CONSOLE) \
		tests/QuetzalWindow.Tests/bin/Debug/net48/QuetzalWindow.Tests.dll -noappdomain -parallel none

# Starts the window under Xvfb with the stand-ins: the workspace site and update feed from stubs/.
window: build
	python3 -m http.server 8765 --bind 127.0.0.1 --directory stubs/workspace & site=$$!; \
	python3 -m http.server 8766 --bind 127.0.0.1 --directory stubs/feed & feed=$$!; \
	cd src/bin/Debug/net48 && PATH="$(CURDIR)/stubs:$$PATH" WEBVIEW2_STANDIN_SERVER=http://127.0.0.1:8765/ \
		QUETZAL_UPDATE_FEED=http://127.0.0.1:8766/quetzal.appinstaller xvfb-run -a mono QuetzalWindow.exe; \
	kill $$site $$feed

build/wabt/node_modules/wabt:
	npm install --prefix build/wabt wabt@1.0.39
