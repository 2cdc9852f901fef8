"""Both jobs of CopilotSetup.exe, run with mono as a user runs them, against the releases backend stand-in in stubs/."""
import hashlib, json, os, socket, subprocess, sys, time
import pytest

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(ROOT, 'src', 'bin', 'Debug', 'net48', 'CopilotSetup.exe')

def sha(data): return hashlib.sha256(data).hexdigest()

def release(data, version, parts, published_at='2026-11-01T00:00:00Z', **row):
    """Writes the manifest and parts of a release into the stand-in's data and returns its table row."""
    folder, names = data / 'releases' / version, ['setup.part%03d' % i for i in range(1, len(parts) + 1)]
    folder.mkdir(parents=True)
    for name, part in zip(names, parts): (folder / name).write_bytes(part)
    whole = b''.join(parts)
    (folder / 'manifest.json').write_text(json.dumps({'format': 'aion2-copilot-installer', 'version': version, 'bytes': len(whole), 'sha256': sha(whole),
        'parts': [{'url': name, 'bytes': len(part), 'sha256': sha(part)} for name, part in zip(names, parts)]}))
    return dict({'version': version, 'channel': 'beta', 'published': True, 'published_at': published_at,
                 'download_url': 'https://releases-backend.example/releases/%s/manifest.json' % version, 'sha256': sha(whole)}, **row)

@pytest.fixture
def backend(tmp_path):
    """Starts the stand-in on its own data; yields that folder, the file of its request log and the program's environment."""
    data, log, probe = tmp_path / 'data', tmp_path / 'backend.log', socket.socket()
    data.mkdir(); probe.bind(('127.0.0.1', 0)); port = probe.getsockname()[1]; probe.close()
    with open(log, 'w') as out:
        stub = subprocess.Popen([sys.executable, os.path.join(ROOT, 'stubs', 'releases_backend.py'), str(data), str(port)], stderr=out)
    for _ in range(300):
        try: socket.create_connection(('127.0.0.1', port)).close(); break
        except OSError: time.sleep(0.1)
    yield data, log, dict(os.environ, http_proxy='http://127.0.0.1:%d' % port)
    stub.kill()

def verify(env, folder):
    folder.mkdir()
    return subprocess.run(['mono', EXE, '--verify-download', str(folder)], env=env, timeout=120).returncode

def test_verify_download_saves_the_highest_beta(backend, tmp_path):
    data, log, env = backend
    parts = [os.urandom(100000), b'last part']
    rows = [release(data, '1.2.0-beta.10', parts), release(data, '1.2.0-beta.9', [b'published later'], '2026-11-20T00:00:00Z'),
            release(data, '1.3.0', [b'not a beta version'], '2026-12-01T00:00:00Z'),
            release(data, '1.4.0-beta.1', [b'malformed sha256'], sha256='0' * 63), release(data, '1.5.0-beta.1', [b'unpublished'], published=False)]
    (data / 'aion_app_releases.json').write_text(json.dumps(rows))
    assert verify(env, tmp_path / 'out') == 0
    [saved] = (tmp_path / 'out').glob('*/*')
    assert saved.name == 'AION2-Copilot-Setup-1.2.0-beta.10-x64.exe' and saved.read_bytes() == b''.join(parts)

@pytest.mark.parametrize('case, not_requested', [('part hash', 'setup.part002'), ('manifest', 'setup.part001'), ('host', 'elsewhere'), ('no beta', 'manifest')])
def test_verify_download_fails_and_keeps_nothing(backend, tmp_path, case, not_requested):
    data, log, env = backend
    row = release(data, '1.0.0-beta.1', [b'first part', b'second part'])
    if case == 'part hash': (data / 'releases' / '1.0.0-beta.1' / 'setup.part001').write_bytes(b'first PART')
    if case == 'manifest': row['sha256'] = sha(b'another installer')
    if case == 'host': row['download_url'] = row['download_url'].replace('releases-backend', 'elsewhere')
    if case == 'no beta': row['channel'] = 'stable'
    (data / 'aion_app_releases.json').write_text(json.dumps([row]))
    assert verify(env, tmp_path / 'out') == 1
    assert not [f for f in (tmp_path / 'out').rglob('*') if f.is_file()] and not_requested not in log.read_text()

def test_window_downloads_and_saves_the_installer(backend, tmp_path):
    data, log, env = backend
    (data / 'aion_app_releases.json').write_text(json.dumps([release(data, '1.0.0-beta.1', [b'installer'])]))
    desktop = tmp_path / 'desktop'; desktop.mkdir()
    app = subprocess.Popen(['mono', EXE], env=dict(env, XDG_DESKTOP_DIR=str(desktop)))
    def window(name): return subprocess.run(['xdotool', 'search', '--sync', '--name', name], capture_output=True, text=True, timeout=60).stdout.split()[0]
    try:
        for button in ('^Download and install$', '^OK$'): subprocess.run(['xdotool', 'mousemove', '--window', window(button), '10', '10', 'click', '1'], check=True)
        window('^Installer saved to ')
        [saved] = desktop.glob('*/*')
        assert saved.name == 'AION2-Copilot-Setup-1.0.0-beta.1-x64.exe' and saved.read_bytes() == b'installer'
    finally: app.kill()
